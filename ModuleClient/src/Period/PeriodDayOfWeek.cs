using System;
using ModuleClient.Core;

namespace ModuleClient.Period
{
    /// <summary>
    /// Класс описывает системы обновление в дни недели.
    /// </summary>
    public class PeriodDayOfWeek : IPeriod
    {
        /// <summary>
        /// Array of the days of week.
        /// </summary>
        private readonly char[] _daysOfWeek = new char[7];

        /// <summary>
        /// Time of day.
        /// </summary>
        private TimeSpan _span;

        /// <summary>
        /// Set days of week and time of day.
        /// </summary>
        /// <param name="daysOfWeek">Days of week.</param>
        /// <param name="span">Time of day.</param>
        public void SetDayOfWeek(char[] daysOfWeek, TimeSpan span)
        {
            // Only the first seven characters are copied. A shorter array leaves the remaining
            // days at their previous values.
            int i = 0;
            foreach (char c in daysOfWeek)
            {
                _daysOfWeek[i] = c;
                i++;
                if (i >= 7)
                    break;
            }
            _span = span;
        }

        /// <summary>
        /// Get days of week.
        /// </summary>
        /// <returns>Days of week.</returns>
        public char[] GetDayOfWeek()
        {
            return _daysOfWeek;
        }

        /// <summary>
        /// Time of the day.
        /// </summary>
        /// <returns>Time of the day.</returns>
        public TimeSpan GetTimeOfDay()
        {
            return _span;
        }

        /// <summary>
        /// Получить следующую дату обновления.
        /// </summary>
        /// <param name="lastDate">Последнее обновление.</param>
        /// <param name="currentDate">Текущее время.</param>
        /// <returns>Следующая дата обновления.</returns>
        public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
        {
            // check days of week.
            // Получить текущий день недели.
            var lastDateDayOfWeek = (int)lastDate.DayOfWeek;
            // Воскресенье - последний день недели.
            if (lastDateDayOfWeek == 0)
                lastDateDayOfWeek = 7;
            // Days are numbered Monday = 1 to Sunday = 7, so index i - 1 reaches the
            // Monday..Sunday flags.
            int i = lastDateDayOfWeek;
            // Find the day of update from current day of week
            while (i < 8)
            {
                if (_daysOfWeek[i - 1] == '1')
                {
                    // On the last update's own weekday, the update time that day counts only if it
                    // is still ahead of the last update.
                    if (lastDateDayOfWeek == i)// We are in the day of execution program.
                    {
                        // The time of day is compared as a whole: with the slot at 10:30 and a last
                        // update at 11:05 the search moves on to later days.
                        if (lastDate.TimeOfDay < _span)
                        {
                            return new DateTime(lastDate.Year, lastDate.Month, lastDate.Day, _span.Hours, _span.Minutes, _span.Seconds);
                        }
                    }
                    else
                    {
                        // Target date
                        return new DateTime(lastDate.Year, lastDate.Month, lastDate.Day) + new TimeSpan(i - lastDateDayOfWeek, _span.Hours, _span.Minutes, _span.Seconds);
                    }
                }
                i++;
            }
            
            //Find the day of week
            int j;
            // Wraps into the next week. For example, if the last update was on Friday (5) and only
            // Tuesday (2) is set, the result is 7 - 5 + 2 = 4 days later.
            for (j = 1; j <= lastDateDayOfWeek; j++)
            {
                if (_daysOfWeek[j - 1] == '1')
                {
                    //Target date
                    return new DateTime(lastDate.Year, lastDate.Month, lastDate.Day) + new TimeSpan(7 - lastDateDayOfWeek + j, _span.Hours, _span.Minutes, _span.Seconds);
                }
            }
            //No any days of week has been set !
            return DateTime.MaxValue;
        }

        /// <summary>
        /// Преобразование данных о периоде обновления в строку.
        /// </summary>
        /// <param name="value">Данные о периоде обновления.</param>
        public void Parse(string value)
        {
            // This condition can never be true, so the length is not checked here; a short string
            // fails on indexing below and is rethrown.
            if (value.Length > 12 && value.Length < 10)
            {
                Log.WriteLog("Не верный формат периода.", (int)Log.MessageType.Mandatory);
                return;
            }

            try
            {
                int i;
                for (i = 0; i < 7; i++)
                {
                    // Any character other than '0' switches the day on.
                    if (value[i] != '0')
                        _daysOfWeek[i] = '1';
                    else
                        _daysOfWeek[i] = '0';
                }
                // The expected layout is seven day flags followed by "HH:MM", for example
                // "1010100" then "09:30". Character 9 is the colon and is skipped.
                string h = value[7] + value[8].ToString();
                string m = value[10] + value[11].ToString();
                _span = new TimeSpan(0, int.Parse(h), int.Parse(m), 0);
            }
            catch (Exception)
            {
                Log.WriteLog("Не верный формат периода", (int)Log.MessageType.Mandatory);
                throw;
            }
        }
        /// <summary>
        /// Получить идентификатор типа периода обновления.
        /// </summary>
        /// <returns>Тип періоду обновления.</returns>
        private const int Type = 3;

        /// <summary>
        /// Получить идентификатор типа периода обновления.
        /// </summary>
        /// <returns>Тип періоду обновления.</returns>
        public int GetTypePeriod()
        {
            return Type;
        }

        /// <summary>
        /// Получить строку с информацией о периода обновления.
        /// </summary>
        /// <returns>Периода обновления.</returns>
        public override string ToString()
        {
            // The type digit comes first, then the seven flags, then zero-padded HH:MM. The string
            // Profile passes to Parse starts with the flags.
            string str = Type + string.Format("{0}{1}{2}{3}{4}{5}{6}", _daysOfWeek[0], _daysOfWeek[1], _daysOfWeek[2], _daysOfWeek[3], _daysOfWeek[4], _daysOfWeek[5], _daysOfWeek[6]);
            if (_span.Hours < 10 && _span.Minutes < 10)
            {
                str = string.Format("{0}0{1}:0{2}", str, _span.Hours, _span.Minutes);
            }
            else if (_span.Hours < 10 && _span.Minutes >= 10)
            {
                str = string.Format("{0}0{1}:{2}", str, _span.Hours, _span.Minutes);
            }
            else if (_span.Hours >= 10 && _span.Minutes < 10)
            {
                str = string.Format("{0}{1}:0{2}", str, _span.Hours, _span.Minutes);
            }
            else
                str = string.Format("{0}{1}:{2}", str, _span.Hours, _span.Minutes);
            return str;
        }

        /// <summary>
        /// Получить текст периода обновления.
        /// </summary>
        /// <returns>Текст періода обновления.</returns>
        public string GetText()
        {
            var strPeriodDays = "";
            if (_daysOfWeek[0] == '1')
                strPeriodDays += "Пн";
            if (_daysOfWeek[1] == '1')
            {
                if (strPeriodDays != "")
                    strPeriodDays += ',';
                strPeriodDays += "Вт";
            }
            if (_daysOfWeek[2] == '1')
            {
                if (strPeriodDays != "")
                    strPeriodDays += ',';
                strPeriodDays += "Ср";
            }
            if (_daysOfWeek[3] == '1')
            {
                if (strPeriodDays != "")
                    strPeriodDays += ',';
                strPeriodDays += "Чт";
            }
            if (_daysOfWeek[4] == '1')
            {
                if (strPeriodDays != "")
                    strPeriodDays += ',';
                strPeriodDays += "Пт";
            }
            if (_daysOfWeek[5] == '1')
            {
                if (strPeriodDays != "")
                    strPeriodDays += ',';
                strPeriodDays += "Сб";
            }
            if (_daysOfWeek[6] == '1')
            {
                if (strPeriodDays != "")
                    strPeriodDays += ',';
                strPeriodDays += "Вс";
            }
            
            // An empty day list still gives " в HH:MM".
            if (_span.Hours < 10 && _span.Minutes < 10)
            {
                return string.Format("{0} в {1}:{2}", strPeriodDays, "0"+_span.Hours, "0"+_span.Minutes);
            }
            if (_span.Hours < 10 && _span.Minutes >= 10)
            {
                return string.Format("{0} в {1}:{2}", strPeriodDays, "0" + _span.Hours, _span.Minutes);
            }
            if (_span.Hours >= 10 && _span.Minutes < 10)
            {
                return string.Format("{0} в {1}:{2}", strPeriodDays, _span.Hours, "0" + _span.Minutes);
            }
            return string.Format("{0} в {1}:{2}", strPeriodDays, _span.Hours, _span.Minutes);
        }
    }
}
