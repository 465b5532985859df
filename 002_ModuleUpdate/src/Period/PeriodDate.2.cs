namespace ModuleUpdate.Period
{
	using System;

	using ModuleUpdate.Core;

	/// <summary>
	/// Период дата в заданный момент времени.
	/// </summary>
	public class PeriodDate : IPeriod
	{
		#region Constants & Fields

		/// <summary>
		/// Тип периода.
		/// </summary>
		private const int Type = 1;

		/// <summary>
		/// Указанная дата.
		/// </summary>
		private DateTime _date;

		#endregion
		/// <summary>
		/// Создает экземпляр класса <see cref="PeriodDate"/>.
		/// </summary>
		public PeriodDate()
		{
			// The maximum date means "never" until a date is set or parsed.
			_date = DateTime.MaxValue;
		}


		public void SetDateTime(DateTime date)
		{
			_date = date;
		}

		/// <summary>
		/// Возвращает указанную дату.
		/// </summary>
		/// <returns>
		/// Указанная дата.
		/// </returns>
		public DateTime GetDateTime()
		{
			return _date;
		}

		/// <summary>
		/// Получение следующей даты.
		/// </summary>
		/// <param name="lastDate">
		/// Последняя дата.
		/// </param>
		/// <param name="currentDate">
		/// Текущая дата.
		/// </param>
		/// <returns>
		/// Следующая дата.
		/// </returns>
		public DateTime GetNextDate(DateTime lastDate, DateTime currentDate)
		{
			// Once the last update is past the set date, MaxValue is returned so the date fires
			// only once. A last update exactly at the date still returns the date.
			if (lastDate > _date)
			{
				return DateTime.MaxValue;
			}

			return _date;
		}

		/// <summary>
		/// Разбирает строку указанного формата.
		/// </summary>
		/// <param name="value">
		/// Строковое значение.
		/// </param>
		public void Parse(string value)
		{
			try
			{
				// Uses the current culture, so a string saved on a machine with another culture
				// may fail to parse.
				_date = DateTime.Parse(value);
			}
			catch (Exception)
			{
				Log.WriteLog("Неверный формат периода: " + value, Log.LogFatalError);
				throw;
			}
		}

		/// <summary>
		/// Возвращает тип периода.
		/// </summary>
		/// <returns>Тип периода.</returns>
		public int GetTypePeriod()
		{
			return Type;
		}

		/// <summary>
		/// Приводит значение периода к строке.
		/// </summary>
		/// <returns>
		/// результат преобразования.
		/// </returns>
		public override string ToString()
		{
			// The type digit is joined directly to the date with no separator, e.g. "1" followed
			// by the date text.
			return string.Format("{0}{1}", Type, _date);
		}

		/// <summary>
		/// Преобразует в подписанную строку.
		/// </summary>
		/// <returns>
		/// Строка.
		/// </returns>
		public string GetText()
		{
			// Pads hour and minute to two digits by hand; 9:05 on 3 April 2024 gives "3\4\2024 в
			// 09:05". Day and month are not padded.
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
