namespace ModuleUpdate.Period
{
	using System;

	/// <summary>
	/// Интерфейс свойств периода.
	/// Все классы времени(периода) реализующие этот интерфейс
	/// без паучки смогут получить доступ к параметрам обновления.
	/// </summary>
	public interface IPeriod
	{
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
		DateTime GetNextDate(DateTime lastDate, DateTime currentDate);

		/// <summary>
		/// Разбирает строку параметров.
		/// </summary>
		/// <param name="value">
		/// Строка формата параметра, для разных классов разный формат.
		/// </param>
		void Parse(string value);

		/// <summary>
		/// Получения типа класса.
		/// </summary>
		/// <returns>
		/// Тип класса.
		/// </returns>
		int GetTypePeriod();

		/// <summary>
		/// Приведения класса к строковому представлению. 
		/// Формат строки используемый в параметре Parse.
		/// </summary>
		/// <returns>
		/// Строка.
		/// </returns>
		string ToString();

		/// <summary>
		/// Строчное представление.
		/// </summary>
		/// <returns>
		/// Строка с разделителями.
		/// </returns>
		string GetText();
	}
}
