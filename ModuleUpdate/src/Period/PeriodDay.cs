/*
 * Implements a repeat-every-N-days schedule from a TimeSpan. Its Days part is the step, and its
 * hours, minutes and seconds give the clock time of the run. GetNextDate counts the step from the
 * calendar date of the last update, ignoring that update's own time of day. Parse and ToString
 * carry the span as TimeSpan text after the type number, and GetText renders a Russian description
 * with zero-padded hour and minute.
 */
using System;

namespace ModuleUpdate.Period
{
    public class PeriodDay : IPeriod
    {
        private const int Type = PeriodType.Day;
        private TimeSpan _span;

        public PeriodDay()
        {
            // The default step is 365000 days plus one second, so the next date lands about a
            // thousand years after the last update. A profile with this period is therefore not
            // due until a real span is set.
            _span = new TimeSpan(365000,0,0,1);
        }

        public void SetTimeSpan(TimeSpan span)
        {
            _span = span;
        }

        public TimeSpan GetTimeSpan()
        {
            return _span;
        }

        public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
        {
            DateTime result;
            // The date is rebuilt from the first of lastDate's month plus (Day + Days - 1) days,
            // which equals lastDate's date plus Days days, at the span's clock time; DateTime
            // addition carries past month ends. Example: an update on day 10 at 15:30 with span
            // 2.03:00:00 gives the 1st plus 11 days and 3 hours, which is day 12 at 03:00.
            if (_span.Days != 0)
            {
                var day = new TimeSpan(lastDate.Day + _span.Days-1, _span.Hours, _span.Minutes, _span.Seconds);
                result = new DateTime(lastDate.Year, lastDate.Month, 1) + day;
            }
            else
            {
                // With zero days the step is one day. The 1st plus lastDate.Day days is the day
                // after the last update, so a span of 08:00:00 after an update on day 10 gives day
                // 11 at 08:00.
                var day = new TimeSpan(lastDate.Day, _span.Hours, _span.Minutes, _span.Seconds);
                result = new DateTime(lastDate.Year, lastDate.Month, 1) + day;
            }

            return result;
        }

        public void Parse(string value)
        {
            try
            {
                // TimeSpan.Parse accepts the d.hh:mm:ss form that TimeSpan's own ToString writes
                // in ToString below. Invalid text is logged and the exception rethrown.
                _span = TimeSpan.Parse(value);
            }
            catch (Exception)
            {
                Core.Log.WriteLog("Неверный формат периода: " + value);
                throw;
            }
        }

        public int GetTypePeriod()
        {
            return Type;
        }

        public override string ToString()
        {
            return string.Format("{0}{1}", Type, _span);
        }

        public string GetText()
        {
            // Exactly one day uses the every-day wording. Every other Days value, zero included,
            // uses the every-N-days wording with the number shown. Hour and minute get a leading
            // zero below 10, so 9:05 is shown as 09:05.
            if (_span.Days == 1)
            {
                if (_span.Hours < 10 && _span.Minutes < 10)
                    return string.Format("Каждый день в 0{0}:0{1}", _span.Hours, _span.Minutes);
                if (_span.Hours < 10)
                    return string.Format("Каждый день в 0{0}:{1}", _span.Hours, _span.Minutes);
                if (_span.Minutes < 10)
                    return string.Format("Каждый день в {0}:0{1}", _span.Hours, _span.Minutes);
                return string.Format("Каждый день в {0}:{1}", _span.Hours, _span.Minutes);
            }
            if (_span.Hours < 10 && _span.Minutes < 10)
                return string.Format("Каждые {0} дней в 0{1}:0{2}", _span.Days, _span.Hours, _span.Minutes);
            if (_span.Hours < 10)
                return string.Format("Каждые {0} дней в 0{1}:{2}", _span.Days, _span.Hours, _span.Minutes);
            if (_span.Minutes < 10)
                return string.Format("Каждые {0} дней в {1}:0{2}", _span.Days, _span.Hours, _span.Minutes);
            return string.Format("Каждые {0} дней в {1}:{2}", _span.Days, _span.Hours, _span.Minutes);
        }
    }
}
