/*
 * Implements a one-shot schedule on a single stored DateTime. GetNextDate returns that moment
 * while the last update is not later than it, and DateTime.MaxValue afterwards. Parse and ToString
 * carry the date as text using DateTime's current-culture parsing and formatting. GetText builds a
 * Russian display string with hour and minute zero-padded.
 */
using System;

namespace ModuleUpdate.Period
{
    /// <summary>
    /// One-time schedule: the fixed date until the last update is past it, then never.
    /// </summary>
    public partial class PeriodDate : IPeriod
    {
        private const int Type = PeriodType.Date;
        private DateTime _date;

        public PeriodDate()
        {
            // The default date is long past, so an auto-update profile with this period counts as
            // due until its first update.
            _date = new DateTime(1990, 1, 1);
        }

        public void SetDate(DateTime date)
        {
            _date = date;
        }

        public DateTime GetDate()
        {
            return _date;
        }

        /// <summary>
        /// currentDate is not used, because the caller compares the result with the time itself. A
        /// last update exactly equal to _date still returns _date, so only a strictly later update
        /// switches the result to DateTime.MaxValue, which no real time reaches.
        /// </summary>
        public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
        {
            return lastDate > _date ? DateTime.MaxValue : _date;
        }

        public void Parse(string value)
        {
            try
            {
                // DateTime.Parse uses the current culture, as does the default formatting in
                // ToString, so a saved string reads back when both run under the same culture
                // settings.
                _date = DateTime.Parse(value);
            }
            catch (Exception e)
            {
                ModuleUpdate.Core.Log.WriteLog("PeriodDate Parse: " + e);
                throw;
            }
           
        }

        public int GetTypePeriod()
        {
            return Type;
        }

        public override string ToString()
        {
            // Writes the type number directly before the date text; Period.Parse strips one
            // leading character as the type.
            return string.Format("{0}{1}", Type, _date);
        }

        public string GetText()
        {
            // Four branches add a leading zero to hour and minute below 10, so 7 and 5 become
            // "07:05". Day and month are printed without padding.
            if (_date.Hour < 10 && _date.Minute < 10)
                return string.Format("{0}.{1}.{2} в 0{3}:0{4}", _date.Day, _date.Month, _date.Year, _date.Hour, _date.Minute);

            if (_date.Hour < 10)
                return string.Format("{0}.{1}.{2} в 0{3}:{4}", _date.Day, _date.Month, _date.Year, _date.Hour, _date.Minute);

            if (_date.Minute < 10)
                return string.Format("{0}.{1}.{2} в {3}:0{4}", _date.Day, _date.Month, _date.Year, _date.Hour, _date.Minute);

            return string.Format("{0}.{1}.{2} в {3}:{4}", _date.Day, _date.Month, _date.Year, _date.Hour, _date.Minute);
        }
    }
}
