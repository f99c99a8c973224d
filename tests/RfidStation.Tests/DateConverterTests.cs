/*
 * Tests DateConverter's due-date rules, which read the static Params. The constructor resets those
 * values because xUnit builds a new instance for each test, and static settings would otherwise
 * carry over from an earlier test.
 */
using System;
using RfidStation;
using RfidStation.Utils.SIP2;
using Xunit;

namespace RfidStation.Tests
{
    public class DateConverterTests
    {
        public DateConverterTests()
        {
            Params.DateReturn1 = null;
            Params.DateReturn2 = null;
            Params.UseUnivercityFormat = false;
            Params.DateReturnCount = 14;
        }

        [Fact]
        public void TermDatesGiveTheTermEnd()
        {
            Params.DateReturn1 = new DateTime(2000, 1, 25);
            Params.DateReturn2 = new DateTime(2000, 6, 30);
            var now = DateTime.Now;

            DateTime expected;
            // Only the month and day of the term dates count, and the current year is used. On 10
            // March the expected date is 30 June; on 1 October it is 25 January of next year; from
            // 6 July through August it is 1 September.
            if (now.Month >= 9)
                expected = new DateTime(now.Year + 1, 1, 25);
            else if (now.Month == 1 || now.Month == 2 && now.Day <= 5)
                expected = new DateTime(now.Year, 1, 25);
            else if (now.Month == 8 || now.Month == 7 && now.Day > 5)
                expected = new DateTime(now.Year, 9, 1);
            else
                expected = new DateTime(now.Year, 6, 30);

            Assert.Equal(expected, DateConverter.GetReturnDate());
        }

        [Fact]
        public void UniversityFormatGivesHalfYearEnd()
        {
            Params.UseUnivercityFormat = true;
            var now = DateTime.Now;
            // From 11 July on, the expected date is the last day of next February (29 in a leap
            // year); otherwise it is 10 July of this year.
            var secondHalf = now.Month >= 8 || now.Month == 7 && now.Day > 10;
            var expected = secondHalf
                ? new DateTime(now.Year + 1, 2, DateTime.DaysInMonth(now.Year + 1, 2))
                : new DateTime(now.Year, 7, 10);

            Assert.Equal(expected, DateConverter.GetReturnDate());
        }

        [Fact]
        public void WithoutTermDatesTheTermCountsDays()
        {
            Assert.Equal(DateTime.Now.AddDays(14).Date, DateConverter.GetReturnDate().Date);
            Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0),
                DateConverter.DateFromSipFormat(DateConverter.DateToSipFormat(new DateTime(2024, 3, 5, 14, 30, 0))));
            // A full SIP date round-trips to the second, while a date without its time part
            // doesn't parse and gives null.
            Assert.Null(DateConverter.DateFromSipFormat("20240305"));
        }
    }
}
