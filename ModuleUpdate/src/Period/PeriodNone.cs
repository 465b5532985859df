/*
 * Stands for a schedule with no period. It never comes due because GetNextDate returns
 * DateTime.MaxValue, Parse ignores its input, and the stored form is the type number 0.
 */
using System;

namespace ModuleUpdate.Period
{
    public class PeriodNone : IPeriod
    {
        private const int Type = 0;

        public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
        {
            return DateTime.MaxValue;
        }

        public void Parse(string value)
        {
        }

        public int GetTypePeriod()
        {
            return Type;
        }

        public override string ToString()
        {
            return Type.ToString();
        }

        public string GetText()
        {
            return "Период не задан.";
        }
    }
}
