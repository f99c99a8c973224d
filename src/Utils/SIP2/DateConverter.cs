/*
 * Formats and parses the 18-character SIP2 timestamp and computes the loan due date from the
 * return-date settings in Params.
 */
using System;

namespace RfidStation.Utils.SIP2
{
    static class DateConverter
    {
        public static string DateToSipFormat(DateTime date)
        {
            return date.ToString("yyyyMMdd    HHmmss");
        }

        public static DateTime GetReturnDate()
        {
            var thisDay = DateTime.Now.Day;
            var thisMonth = DateTime.Now.Month;
            var thisYear = DateTime.Now.Year;
            DateTime date;

            try
            {
                // With both fixed dates configured, the year splits into three windows. From July
                // 6 to the end of August the due date is September 1 of this year. From February 6
                // to July 5 it is DateReturn2's month and day in this year.
                if (Params.DateReturn1 != null && Params.DateReturn2 != null)
                {
                    // This first window covers month 9 or later, January, and February 1–5, and
                    // uses DateReturn1's month and day. A call in October gets next year, while a
                    // call in January gets this year.
                    if (thisMonth >= 9 || thisMonth == 1 || thisMonth == 2 && thisDay <= 5)
                    {
                        int year = thisYear + (thisMonth <= 2 ? 0 : 1);
                        date = new DateTime(year, Params.DateReturn1.Value.Month, Params.DateReturn1.Value.Day);
                    }
                    else if (thisMonth == 8 || thisMonth == 7 && thisDay > 5)
                        date = new DateTime(thisYear, 9, 1);
                    else
                        date = new DateTime(thisYear, Params.DateReturn2.Value.Month, Params.DateReturn2.Value.Day);
                }

                else
                {
                    if (!Params.UseUnivercityFormat)
                    {
                        date = DateTime.Now.AddDays(Params.DateReturnCount);
                    }
                    else
                    {
                        // After July 10 the due date is the last day of next February, 28 or 29
                        // days as DaysInMonth gives. Up to July 10 it is July 10 of this year.
                        if (thisMonth >= 8 && thisMonth <= 12 || thisMonth == 7 && thisDay > 10)
                            date = new DateTime(thisYear + 1, 2, DateTime.DaysInMonth(thisYear + 1, 2)); //second half of the year
                        else
                            date = new DateTime(thisYear, 7, 10); //first half of the year
                    }
                }

            }
            catch
            {
                // Reached when a configured month and day do not exist in the target year, such as
                // February 29 in a non-leap year.
                date = DateTime.Now.AddDays(Params.DateReturnCount);
            }
            return date;

        }

        public static DateTime? DateFromSipFormat(string dt)
        {
            DateTime res;
            if (DateTime.TryParseExact(dt, "yyyyMMdd    HHmmss", null, System.Globalization.DateTimeStyles.None, out res))
            {
                return res;
            }

            return null;
        }
    }
}
