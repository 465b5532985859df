namespace ModuleUpdate.Period
{
    /// <summary>
    /// Цифры типов периода, с которых начинается строка периода.
    /// </summary>
    public static class PeriodType
    {
        public const int Date = 1;
        public const int Interval = 2;
        public const int DayOfWeek = 3;
        public const int Day = 4;
    }
}
