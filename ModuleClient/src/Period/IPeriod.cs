/*
 * Contract for a period that computes a next date, parses itself from text and describes itself.
 */
using System;

namespace ModuleClient.Period
{
    public interface IPeriod
    {
        DateTime GetNextDate(DateTime lastDate, DateTime currentDate);
        void Parse(string value);
        int GetTypePeriod();

        string ToString();

        string GetText();
    }
}
