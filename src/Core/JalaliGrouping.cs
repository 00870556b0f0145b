/*
 * The Jalali period columns the pivot tool adds beside a table: year, season and month. Values
 * gives one cell value per header for a date. The year is a number; season and month carry their
 * number in front of the name ("1-بهار", "01-فروردین") so a pivot, which sorts text
 * alphabetically, lists them in calendar order. The month holds no year, so the "month over all
 * years" grouping adds up the same month of different years.
 */
using System;

namespace TaldaLor.Core
{
    internal static class JalaliGrouping
    {
        /// <summary>Column headers; JalaliPivotTool asks the pivot for exactly these field names.</summary>
        public static readonly string[] Headers = { "سال شمسی", "فصل شمسی", "ماه شمسی" };

        static readonly string[] Seasons = { "بهار", "تابستان", "پاییز", "زمستان" };

        /// <summary>One value per header: year (double), "q-season", "mm-month".</summary>
        public static object[] Values(DateTime date)
        {
            var j = JalaliCalendar.FromGregorian(date);
            int q = (j.Month - 1) / 3;
            return new object[]
            {
                (double)j.Year,
                (q + 1) + "-" + Seasons[q],
                j.Month.ToString("00") + "-" + JalaliCalendar.MonthNames[j.Month - 1],
            };
        }
    }
}
