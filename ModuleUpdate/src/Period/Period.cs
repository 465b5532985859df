/*
 * Wraps one IPeriod schedule and forwards next-date, text and string calls to it, so a profile can
 * change the kind of schedule at run time. The kind is an int compared with PeriodType constants.
 * SetType swaps in a fresh implementation with that kind's defaults. Parse reads a stored string
 * whose first character is the kind as a digit and whose rest is the implementation's own
 * argument. Profile saves ToString's result and later passes it back to Parse. The parameterless
 * constructor starts with PeriodNone.
 */
using System;
using System.Dynamic;
using ModuleUpdate.Core;

namespace ModuleUpdate.Period
{
    public class Period
    {
        private IPeriod _period;
        
        public Period(IPeriod period)
        {
            _period = period;
        }

        public Period()
        {
            _period = new PeriodNone();
        }

        public int GetTypePeriod()
        {
            return _period.GetTypePeriod();
        }

        public IPeriod GetIType()
        {
            return _period;
        }

        /// <summary>
        /// Passes the argument to the current implementation without changing the kind, so the text
        /// must suit that kind's Parse.
        /// </summary>
        public void SetArgument(string value)
        {
            _period.Parse(value);
        }

        /// <summary>
        /// If the current implementation is already of the requested kind, it is kept and an
        /// argument set earlier survives. Otherwise a new instance with that kind's defaults
        /// replaces it, and any unmatched number falls back to PeriodNone.
        /// </summary>
        public void SetType(int type)
        {
            if(_period!= null && _period.GetTypePeriod() == type)
                return;

            switch (type)
            {
                case PeriodType.Date:
                    _period = new PeriodDate();
                    break;
                case PeriodType.Interval:
                    _period = new PeriodInterval();
                    break;
                case PeriodType.DayOfWeek:
                    _period = new PeriodDayOfWeek();
                    break;
                case PeriodType.Day:
                    _period = new PeriodDay();
                    break;
                default:
                    _period = new PeriodNone();
                    break;
            }
        }

        public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
        {
            return _period.GetNextDate(lastDate, currentDate);
        }

        /// <summary>
        /// The kind comes from subtracting '0' from the first character, so text starting with '3'
        /// selects kind 3. The remaining characters then go to the new or kept implementation, and
        /// a parse failure there propagates to the caller. An empty string fails on value[0] before
        /// anything changes.
        /// </summary>
        public void Parse(string value)
        {
            int type = value[0] - '0';
            SetType(type);

            string arg;
            try
            {
                arg = value.Remove(0, 1);
            }
            catch (Exception)
            {
                ModuleUpdate.Core.Log.WriteLog("Ошибка приведения типа периода.", Log.LogWarning);
                throw;
            }
            _period.Parse(arg);
        }

        public override string ToString()
        {
            return _period.ToString();
        }

        public string GetText()
        {
            return _period.GetText();
        }
    }
}
