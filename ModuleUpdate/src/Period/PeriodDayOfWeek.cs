/*
 * Schedules a weekly run on chosen days at one time of day. Days are kept as seven '1'/'0' flags,
 * and the time as a TimeSpan. Parse and SetDayOfWeek fill this state. GetNextDate finds the first
 * flagged day, at or after the last run's date, whose run time has not passed. ToString and
 * GetText turn the state back into a stored string and a readable label.
 */
using System;
using ModuleUpdate.Core;

namespace ModuleUpdate.Period
{
    public class PeriodDayOfWeek : IPeriod
    {
        private const int Type = PeriodType.DayOfWeek;

        /// <summary>
        /// Index 0 is Monday through index 6 for Sunday, matching how GetNextDate maps
        /// DayOfWeek.Sunday to 7; a cell counts as set only when it holds '1'.
        /// </summary>
        private readonly char[] _daysOfWeek = new char[7];
        private TimeSpan _span;

        /// <summary>
        /// Copies at most seven flags; a shorter array leaves the remaining days unchanged.
        /// </summary>
        public void SetDayOfWeek(char[] daysOfWeek, TimeSpan span)
        {
            int i = 0;
            foreach (var day in daysOfWeek)
            {
                _daysOfWeek[i] = day;
                i++;
                if (i >= 7)
                    break;
            }
            _span = span;
        }

        public char[] GetDayOfWeek()
        {
            return _daysOfWeek;
        }

        public TimeSpan GetTimeOfDay()
        {
            return _span;
        }

        /// <summary>
        /// Sunday is renumbered from 0 to 7 so that days run from 1 (Monday) to 7 (Sunday). For
        /// example, with flags 1000100 and time 09:00, a last run on Wednesday at 10:00 scans
        /// Wednesday and Thursday, finds Friday and returns Friday 09:00. On the last run's own
        /// day, that date is returned only if its time of day is still earlier than the run time.
        /// </summary>
        public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
        {
            int lastDateDayOfWeek = (int)lastDate.DayOfWeek;
            if (lastDateDayOfWeek == 0)
                lastDateDayOfWeek = 7;
            for (int i = lastDateDayOfWeek; i < 8; i++)
            {
                if (_daysOfWeek[i - 1] == '1')
                {
                    if (lastDateDayOfWeek == i)
                    {
                        if (lastDate.TimeOfDay < _span)
                            return new DateTime(lastDate.Year, lastDate.Month, lastDate.Day,
                                                _span.Hours, _span.Minutes, _span.Seconds);
                    }
                    else
                        return new DateTime(lastDate.Year, lastDate.Month, lastDate.Day) +
                               new TimeSpan(i - lastDateDayOfWeek, _span.Hours, _span.Minutes, _span.Seconds);
                }
            }
            // Wraps into the next week; the bound includes lastDateDayOfWeek, so a single flagged
            // day whose time has passed comes back in 7 days.
            for (int i = 1; i <= lastDateDayOfWeek; i++)
            {
                if (_daysOfWeek[i - 1] == '1')
                {
                    return new DateTime(lastDate.Year, lastDate.Month, lastDate.Day) +
                           new TimeSpan(7 - lastDateDayOfWeek + i, _span.Hours, _span.Minutes, _span.Seconds);
                }
            }
            // Returned when no day is flagged, so the period never comes due.
            return DateTime.MaxValue;
        }

        /// <summary>
        /// Accepts 10 to 12 characters: seven day flags, where any character other than '0' counts
        /// as set, followed by a time. Other lengths are logged and leave the state untouched.
        /// </summary>
        public void Parse(string value)
        {
            if((value.Length > 12) || (value.Length < 10))
            {
                Log.WriteLog("Не верный формат периода.");
                return;
            }

            try
            {
                int i;
                for (i=0; i < 7; i++)
                {
                    _daysOfWeek[i] = value[i] != '0' ? '1' : '0';
                }

                string h,m;
                // Length 10 means a one-digit hour and a one-digit minute around a one-character
                // separator, as in 9:5.
                if(value.Length == 10)
                {
                    h = value[7].ToString();
                    m = value[9].ToString();
                }
                else if (value.Length == 11)
                {
                    // Length 11 is split by where the separator sits: 9:30 gives hour 9 and minute
                    // 30, while 10:5 gives hour 10 and minute 5.
                    if (value[8] == ':' || value[8] == '.')
                    {
                        h = value[7].ToString();
                        m = value[9] + value[10].ToString();
                    }
                    else
                    {
                        h = value[7] + value[8].ToString();
                        m = value[10].ToString();
                    }
                }
                else
                {
                    h = value[7] + value[8].ToString();
                    m = value[10] + value[11].ToString();
                }
                // A non-numeric hour or minute throws here after the day flags have already been
                // overwritten; the exception is logged and rethrown.
                _span = new TimeSpan(0, int.Parse(h), int.Parse(m), 0);
            }
            catch (Exception)
            {
                Log.WriteLog("Не верный формат периода");
                throw;
            }
        }

        public int GetTypePeriod()
        {
            return Type;
        }

        /// <summary>
        /// Writes the type, the seven flags and the time as two-digit HH:MM, so hour 9 and minute 5
        /// end in 09:05. The part after the type is 12 characters long, the length Parse reads as
        /// HH:MM.
        /// </summary>
        public override string ToString()
        {
            var result = Type +
                         string.Format("{0}{1}{2}{3}{4}{5}{6}", _daysOfWeek[0], _daysOfWeek[1], _daysOfWeek[2],
                                       _daysOfWeek[3], _daysOfWeek[4], _daysOfWeek[5], _daysOfWeek[6]);
            if(_span.Hours < 10 && _span.Minutes < 10)
                return string.Format("{0}0{1}:0{2}", result, _span.Hours, _span.Minutes);
            if (_span.Hours < 10)
                return string.Format("{0}0{1}:{2}", result, _span.Hours, _span.Minutes);
            if (_span.Minutes < 10)
                return string.Format("{0}{1}:0{2}", result, _span.Hours, _span.Minutes);
            return String.Format("{0}{1}:{2}", result, _span.Hours, _span.Minutes);
        }

        /// <summary>
        /// Lists the flagged days as comma-separated short Russian names in order from Monday. It
        /// then adds the time as " в HH:MM", with the same two-digit padding as ToString.
        /// </summary>
        public string GetText()
        {
            string days = "";

            if (_daysOfWeek[0] == '1')
                days += "Пн";

            if (_daysOfWeek[1] == '1')
            {
                if(days != "")
                    days += ',';
                days += "Вт";
            }

            if (_daysOfWeek[2] == '1')
            {
                if (days != "")
                    days += ',';
                days += "Ср";
            }
                

            if (_daysOfWeek[3] == '1')
            {
                if (days != "")
                    days += ',';
                days += "Чт";
            }
                

            if (_daysOfWeek[4] == '1')
            {
                if (days != "")
                    days += ',';
                days += "Пт";
            }
                

            if (_daysOfWeek[5] == '1')
            {
                if (days != "")
                    days += ',';
                days += "Сб";
            }
                

            if (_daysOfWeek[6] == '1')
            {
                if (days != "")
                    days += ',';
                days += "Вс";
            }
                

            if (_span.Hours < 10 && _span.Minutes < 10)
                return string.Format("{0} в 0{1}:0{2}", days, _span.Hours, _span.Minutes);
            if (_span.Hours < 10)
                return string.Format("{0} в 0{1}:{2}", days, _span.Hours, _span.Minutes);
            if (_span.Minutes < 10)
                return string.Format("{0} в {1}:0{2}", days, _span.Hours, _span.Minutes);
            return string.Format("{0} в {1}:{2}", days, _span.Hours, _span.Minutes);
        }
    }
}
