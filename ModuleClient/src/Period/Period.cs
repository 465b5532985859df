/*
 * Wraps one IPeriod schedule chosen by a numeric type code and passes scheduling, parsing and text
 * calls through to it. Parse reads the type digit first, then hands the rest of the string to the
 * chosen schedule.
 */
using System;

namespace ModuleClient.Period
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

        public void SetArgument(string value)
        {
            _period.Parse(value);
        }

        /// <summary>
        /// Asking again for the current type keeps the existing instance and its parsed settings. A
        /// code outside 1–4 gives PeriodNone.
        /// </summary>
        public void SetType(int type)
        {
            if (_period != null && _period.GetTypePeriod() == type)
            {
                return;
            }
            switch (type)
            {
                case 1:
                    _period = new PeriodDate();
                    break;
                case 2:
                    _period = new PeriodInterval();
                    break;
                case 3:
                    _period = new PeriodDayOfWeek();
                    break;
                case 4:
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

        public void Parse(string value)
        {
            // An empty string throws here. For "3101010009:30" the character '3' selects
            // PeriodDayOfWeek and "101010009:30" is passed on. A non-digit such as 'A' gives 17,
            // which selects PeriodNone.
            char ch = value[0];
            SetType(ch - '0');
            string inValue;
            try
            {
                inValue = value.Remove(0, 1);
            }
            catch (Exception)
            {
                Core.Log.WriteLog("Ошибка приведения типа периода.", Core.Log.LogType.Warning);
                throw;
            }
            _period.Parse(inValue);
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
