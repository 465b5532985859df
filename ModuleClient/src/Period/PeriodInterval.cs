using System;
using ModuleClient.Core;

namespace ModuleClient.Period
{
    /// <summary>
    /// Класс описывает системы обновление через интервалы.
    /// </summary>
    public class PeriodInterval : IPeriod
    {
        /// <summary>
        /// Промежуток между обновлениеми равный временному интервалу.
        /// Задается промежуток в днях.
        /// </summary>
        private TimeSpan _span;

        /// <summary>
        /// Constructor. Создает объект класса.
        /// </summary>
        public PeriodInterval()
        {
            // The default gap is about 1000 years, so an interval that was never set effectively
            // never falls due.
            _span = new TimeSpan(365000, 0, 0, 1);
        }

        /// <summary>
        /// Устанавлиает временный интервал обновления.
        /// </summary>
        /// <param name="span">Временный интервал.</param>
        public void SetTimeSpan(TimeSpan span)
        {
            _span = span;
        }

        /// <summary>
        /// Получить временной интервал обновления.
        /// </summary>
        /// <returns>Временной интервал.</returns>
        public TimeSpan GetTimeSpan()
        {
            return _span;
        }

        #region Interface
        /// <summary>
        /// Получить следующую дату обновления.
        /// </summary>
        /// <param name="lastDate">Последнее обновление.</param>
        /// <param name="currentDate">Текущее время.</param>
        /// <returns>Следующая дата обновления.</returns>
        public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
        {
            // The current time is ignored, so a last date far in the past gives a next date that
            // is already due. Adding to a date near MaxValue throws.
            return lastDate + _span;
        }

        /// <summary>
        /// Преобразование данных о периоде обновления в строку.
        /// </summary>
        /// <param name="value">Данные о периоде обновления.</param>
        public void Parse(string value)
        {
            try
            {
                // TimeSpan.Parse is given the whole string, while ToString below puts the type
                // digit first, so the text that reaches here must already have the type stripped.
                _span = TimeSpan.Parse(value);
            }
            catch (Exception)
            {
                Log.WriteLog("Неверный формат периода: " + value, (int)Log.MessageType.Warning);
                throw;
            }
        }

        /// <summary>
        /// Получить идентификатор типа периода обновления.
        /// </summary>
        /// <returns>Тип періоду обновления.</returns>
        private const int Type = 2;

        /// <summary>
        /// Получить идентификатор типа периода обновления.
        /// </summary>
        /// <returns>Тип періоду обновления.</returns>
        public int GetTypePeriod()
        {
            return Type;
        }
        #endregion

        /// <summary>
        /// Получить строку с информацией о периода обновления.
        /// </summary>
        /// <returns>Периода обновления.</returns>
        public override string ToString()
        {
            // The type digit is written straight before the span, for example "21.00:00:00" for
            // one day.
            return string.Format("{0}{1}", Type, _span);
        }

        /// <summary>
        /// Получить текст периода обновления.
        /// </summary>
        /// <returns>Текст періода обновления.</returns>
        public string GetText()
        {
            // Seconds and any part beyond whole days are left out of the text.
            return string.Format("Через каждые {0}дн. {1}ч. {2}м.", _span.Days, _span.Hours, _span.Minutes);
        }
    }
}
