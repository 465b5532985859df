/*
 * A one-time schedule entry built around a single stored date. GetNextDate returns that date until
 * the last run is later than it, and returns DateTime.MaxValue from then on. Parse reads the date
 * from text. ToString prefixes type code 1 to it, and GetText renders it as day\month\year with a
 * zero-padded time.
 */
using System;
using ModuleClient.Core;

namespace ModuleClient.Period
{
    public class PeriodDate : IPeriod
    {
        private DateTime _date;
        private const int Type = 1;
        public PeriodDate()
        {
            // With the MaxValue default, GetNextDate returns MaxValue for every lastDate until a
            // date is set.
            _date = DateTime.MaxValue;
        }

        public void SetDateTime(DateTime date)
        {
            _date = date;
        }

        public DateTime GetDateTime()
        {
            return _date;
        }

        public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
        {
            // With _date at 10:00, a lastDate of 09:00 yields 10:00 and a lastDate of 11:00 yields
            // MaxValue.
            return lastDate > _date ? DateTime.MaxValue : _date;
        }

        public void Parse(string value)
        {
            try
            {
                _date = DateTime.Parse(value);
            }
            catch (Exception)
            {
                Log.WriteLog("Неверный формат периода: " + value, 0);
                // The error is logged and then rethrown, so _date keeps its previous value and the
                // caller still sees the exception.
                throw;
            }
        }

        public int GetTypePeriod()
        {
            return Type;
        }

        public override string ToString()
        {
            return String.Format("{0}{1}", Type, _date);
        }

        public string GetText()
        {
            // Each branch pads only one or both time fields. For example, 9:05 prints as 09:05 and
            // 14:07 stays 14:07. Day and month are never padded.
            if (_date.Hour < 10 && _date.Minute < 10)
            {
                return string.Format("{0}\\{1}\\{2} в 0{3}:0{4}", _date.Day, _date.Month, _date.Year, _date.Hour, _date.Minute);
            }
            if (_date.Hour < 10)
            {
                return string.Format("{0}\\{1}\\{2} в 0{3}:{4}", _date.Day, _date.Month, _date.Year, _date.Hour, _date.Minute);
            }
            if (_date.Minute < 10)
            {
                return string.Format("{0}\\{1}\\{2} в {3}:0{4}", _date.Day, _date.Month, _date.Year, _date.Hour, _date.Minute);
            }
            return string.Format("{0}\\{1}\\{2} в {3}:{4}", _date.Day, _date.Month, _date.Year, _date.Hour, _date.Minute);
        }
    }
}
