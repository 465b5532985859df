namespace ModuleUpdate.Period
{
	using System;

	/// <summary>
	/// Период дата в заданный момент времени.
	/// </summary>
	public partial class PeriodDate
	{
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
	}
}
