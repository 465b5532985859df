using System;
using ModuleClient.Core;

namespace ModuleClient.Period
{
    /// <summary>
    /// Класс описывает систему обновление без яного указания.
    /// </summary>
    public class PeriodNone : IPeriod
    {
        /// <summary>
        /// Получить следующую дату обновления.
        /// this feature is not supported.
        /// </summary>
        /// <param name="lastDate">Последнее обновление.</param>
        /// <param name="currentDate">Текущее время.</param>
        /// <returns>DateTime.MaxValue.</returns>
        public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
        {
            // MaxValue means never scheduled. Adding to it throws, so callers must compare it
            // rather than add to it.
            return DateTime.MaxValue;
        }

        /// <summary>
        /// Преобразование данных о периоде обновления в строку.
        /// Данный класс не использует данную функцию.
        /// </summary>
        /// <param name="value">Данные о периоде обновления.</param>
        public void Parse(string value)
        {
            // There is no data to read; any string is accepted.
            return;
        }

        /// <summary>
        /// Получить идентификатор типа периода обновления.
        /// </summary>
        /// <returns>Тип періоду обновления.</returns>
        private const int Type = 0;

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
            // Serialised as just "0", with no payload.
            return Type.ToString();
        }

        public string GetText()
        {
            return "Период не задан.";
        }
    }
}
