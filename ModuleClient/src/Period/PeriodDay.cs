using System;
using ModuleClient.Core;

namespace ModuleClient.Period
{
    /// <summary>
    /// Период - ежедневно. Выполнить в определенное время, раз в день.
    /// </summary>
    public class PeriodDay : IPeriod
    {
        private const int Type = 4; //Тип класса.
        private TimeSpan _span; //Определяем интервал времени.

        /// <summary>
        /// Конструктор.
        /// </summary>
        public PeriodDay()
        {
            _span = new TimeSpan(365000, 0, 0, 1);
        }

        public void SetTimeSpan(TimeSpan span)
        {
            _span = span;
        }

        /// <summary>
        /// Получить интервал таймера.
        /// </summary>
        /// <returns>Текущий интервал.</returns>
        public TimeSpan GetTimeSpan()
        {
            return _span;
        }

        /// <summary>
        /// Получить следующую дату.
        /// </summary>
        /// <param name="lastDate">Время последнего обновления.</param>
        /// <param name="currentDate">Текущее время.</param>
        /// <returns>Время на основе временного интервала</returns>
        public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
        {
            if (_span.Days != 0)
            {
                //Увеличиваем дату на количество дней указанное в TimeSpan, при этом отбрасываем время, так как и так проведем синхру.
                TimeSpan timeSync2 = new TimeSpan(lastDate.Day + _span.Days - 1, _span.Hours, _span.Minutes, _span.Seconds);
                return new DateTime(lastDate.Year, lastDate.Month, 1) + timeSync2;
            }

            TimeSpan timeSync = new TimeSpan(lastDate.Day, _span.Hours, _span.Minutes, _span.Seconds);
            return new DateTime(lastDate.Year, lastDate.Month, 1) + timeSync;
        }

        /// <summary>
        /// Распарсить информацию о периоде.
        /// </summary>
        /// <param name="value">Информация о периоде.</param>
        public void Parse(string value)
        {
            try
            {
                _span = TimeSpan.Parse(value);
            }
            catch (Exception)
            {
                Log.WriteLog("Неверный формат периода: " + value, 0);
                throw;
            }
        }

        /// <summary>
        /// Информация о типе периода.
        /// </summary>
        /// <returns>Тип периода</returns>
        public int GetTypePeriod()
        {
            return Type;
        }

        /// <summary>
        /// Функция ToString для сохранения. 
        /// </summary>
        /// <returns>Строковые данные класса</returns>
        public override string ToString()
        {
            return String.Format("{0}{1}", Type, _span);
        }

        public string GetText()
        {
            if(_span.Days == 1)
            {
                if (_span.Hours < 10 && _span.Minutes < 10)
                    return String.Format("Каждый день в 0{1}:0{2}", _span.Days, _span.Hours, _span.Minutes);
                if (_span.Hours < 10)
                    return String.Format("Каждый день в 0{1}:{2}", _span.Days, _span.Hours, _span.Minutes);
                if (_span.Minutes < 10)
                    return String.Format("Каждый день в {1}:0{2}", _span.Days, _span.Hours, _span.Minutes);
                return String.Format("Каждый день в {0}:{1}", _span.Hours, _span.Minutes);
            }
            if (_span.Hours < 10 && _span.Minutes < 10)
                    return String.Format("Каждые {0} дней в 0{1}:0{2}", _span.Days, _span.Hours, _span.Minutes);
            if (_span.Hours < 10)
                    return String.Format("Каждые {0} дней в 0{1}:{2}", _span.Days, _span.Hours, _span.Minutes);
            if (_span.Minutes < 10)
                    return String.Format("Каждые {0} дней в {1}:0{2}", _span.Days, _span.Hours, _span.Minutes);
            return String.Format("Каждые {0} дней в {1}:{2}", _span.Days, _span.Hours, _span.Minutes);
        }
    }
}
