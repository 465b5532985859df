/*
 * Checks the server and client period classes the same way: parsing a period string, writing it
 * back, and computing the next date from a last run time. Each string starts with a type digit
 * from 0 to 4, followed by that type's data. The helpers Server and Client parse a string and ask
 * for the next date after the given time, with the day after it as the second argument.
 */
using System;
using Xunit;
using ServerPeriod = ModuleUpdate.Period.Period;
using ClientPeriod = ModuleClient.Period.Period;

namespace Tests
{
    public class PeriodTests
    {
        // Wednesday.
        private static readonly DateTime Wednesday = new DateTime(2025, 1, 15);
        /// <summary>
        /// Monday, 14:00: the fixed date for type 1 and the start time of most next-date cases.
        /// </summary>
        private static readonly DateTime Date = new DateTime(2025, 3, 10, 14, 0, 0);

        /// <summary>
        /// The index equals the type digit: none, a date in local text form, an interval of 1 day
        /// 2:03, Monday, Wednesday and Friday at 09:05, and every second day at 08:30.
        /// </summary>
        private static readonly string[] Periods =
        {
            "0", "1" + Date, "21.02:03:00", "3101010009:05", "42.08:30:00"
        };

        [Fact]
        public void Server_parse_takes_the_type_digit_and_to_string_reads_back()
        {
            for (int type = 0; type < Periods.Length; type++)
            {
                var period = new ServerPeriod();
                period.Parse(Periods[type]);
                Assert.Equal(type, period.GetTypePeriod());
                var again = new ServerPeriod();
                again.Parse(period.ToString());
                Assert.Equal(type, again.GetTypePeriod());
                Assert.Equal(period.ToString(), again.ToString());
                // Parse followed by ToString must reproduce the input text exactly.
                Assert.Equal(Periods[type], again.ToString());
            }
        }

        [Fact]
        public void Client_parse_takes_the_type_digit_and_to_string_reads_back()
        {
            for (int type = 0; type < Periods.Length; type++)
            {
                var period = new ClientPeriod();
                period.Parse(Periods[type]);
                Assert.Equal(type, period.GetTypePeriod());
                var again = new ClientPeriod();
                again.Parse(period.ToString());
                Assert.Equal(Periods[type], again.ToString());
            }
        }

        private static DateTime Server(string text, DateTime last)
        {
            var period = new ServerPeriod();
            period.Parse(text);
            return period.GetNextDate(last, last.AddDays(1));
        }

        private static DateTime Client(string text, DateTime last)
        {
            var period = new ClientPeriod();
            period.Parse(text);
            return period.GetNextDate(last, last.AddDays(1));
        }

        [Fact]
        public void Server_next_dates()
        {
            // Interval 1.02:00:00 from 14:00 on the 10th is 26 hours later.
            Assert.Equal(Date.AddHours(26), Server("21.02:00:00", Date));
            Assert.Equal(Date, Server("1" + Date, Date.AddDays(-1)));
            // A fixed date ahead of the last run comes back as is. Once the last run is past it,
            // the result is DateTime.MaxValue.
            Assert.Equal(DateTime.MaxValue, Server("1" + Date, Date.AddDays(5)));
            // Every second day at 08:30 from the 10th gives the 12th. With no day count, 408:30:00
            // gives the next morning.
            Assert.Equal(new DateTime(2025, 3, 12, 8, 30, 0), Server("42.08:30:00", Date));
            Assert.Equal(new DateTime(2025, 3, 11, 8, 30, 0), Server("408:30:00", Date));
            Assert.Equal(DateTime.MaxValue, Server("0", Date));
            // Wednesday only: before the slot that day, then after it into the next week.
            Assert.Equal(Wednesday.AddHours(10.5), Server("3001000010:30", Wednesday.AddHours(9)));
            Assert.Equal(Wednesday.AddDays(7).AddHours(10.5), Server("3001000010:30", Wednesday.AddHours(11)));
            // Friday later in the week, Monday in the next one.
            Assert.Equal(Wednesday.AddDays(2).AddHours(10.5), Server("3000010010:30", Wednesday.AddHours(11)));
            Assert.Equal(Wednesday.AddDays(5).AddHours(10.5), Server("3100000010:30", Wednesday.AddHours(11)));
        }

        [Fact]
        public void Client_next_dates()
        {
            Assert.Equal(Date.AddHours(26), Client("21.02:00:00", Date));
            Assert.Equal(Date, Client("1" + Date, Date.AddDays(-1)));
            // On the client, a last run one day past the fixed date already gives
            // DateTime.MaxValue.
            Assert.Equal(DateTime.MaxValue, Client("1" + Date, Date.AddDays(1)));
            Assert.Equal(new DateTime(2025, 3, 12, 8, 30, 0), Client("42.08:30:00", Date));
            Assert.Equal(new DateTime(2025, 3, 11, 8, 30, 0), Client("408:30:00", Date));
            Assert.Equal(DateTime.MaxValue, Client("0", Date));
            Assert.Equal(Wednesday.AddHours(10.5), Client("3001000010:30", Wednesday.AddHours(9)));
            Assert.Equal(Wednesday.AddDays(2).AddHours(10.5), Client("3000010010:30", Wednesday.AddHours(11)));
            Assert.Equal(Wednesday.AddDays(5).AddHours(10.5), Client("3100000010:30", Wednesday.AddHours(11)));
        }
    }
}
