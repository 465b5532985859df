/*
 * Schedules runs at a fixed interval: the next date is the last run plus a stored TimeSpan. Parse
 * reads that span with TimeSpan.Parse, and ToString writes it back after the period type.
 */
using System;
using ModuleUpdate.Core;

namespace ModuleUpdate.Period
{
    public class PeriodInterval : IPeriod
    {
        private const int Type = PeriodType.Interval;
        private TimeSpan _span;

        public PeriodInterval()
        {
            // Until a span is set, this default of 365000 days and one second puts the next date
            // far in the future.
            _span = new TimeSpan(365000, 0, 0, 1);
        }

        public void SetTimeSpan(TimeSpan span)
        {
            _span = span;
        }

        public TimeSpan GetTimeSpan()
        {
            return _span;
        }
        
        #region IPeriod

        public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
        {
            return lastDate + _span;
        }

        public void Parse(string value)
        {
            try
            {
                _span = TimeSpan.Parse(value);
            }
            catch (Exception)
            {
                Log.WriteLog("Неверный формат периода: " + value, Log.LogWarning);
                throw;
            }
        }

        public int GetTypePeriod()
        {
            return Type;
        }

        public override string ToString()
        {
            return (Type + _span.ToString());
        }

        /// <summary>
        /// Shows days, hours and minutes only; seconds are left out.
        /// </summary>
        public string GetText()
        {
            return string.Format("Через каждые {0}дн. {1}ч. {2}м.", _span.Days, _span.Hours, _span.Minutes);
        }

        #endregion
    }
}
