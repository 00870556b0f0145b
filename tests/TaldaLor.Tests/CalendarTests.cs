/*
 * The Jalali calendar core: leap years and month lengths, conversion both ways over the whole
 * range the callers use (1..3177), invalid dates, and the input forms DateInput.ParseJalali reads.
 */
using System;
using System.Globalization;
using TaldaLor.Core;
using Xunit;

namespace TaldaLor.Tests
{
    public class CalendarTests
    {
        [Theory]
        [InlineData(1399, true)]
        [InlineData(1403, true)]
        [InlineData(1404, false)]
        [InlineData(1407, false)]
        [InlineData(1408, true)]   // the 5-year gap of the 33-year cycle
        [InlineData(1, false)]
        [InlineData(3177, false)]
        public void Leap_years(int year, bool leap)
        {
            Assert.Equal(leap, JalaliCalendar.IsLeapYear(year));
        }

        [Theory]
        [InlineData(1403, 6, 31)]
        [InlineData(1403, 7, 30)]
        [InlineData(1403, 11, 30)]
        [InlineData(1403, 12, 30)]
        [InlineData(1404, 12, 29)]
        public void Month_lengths(int y, int m, int days)
        {
            Assert.Equal(days, JalaliCalendar.DaysInMonth(y, m));
        }

        [Theory]
        [InlineData(1403, 5, 12, "2024-08-02")]
        [InlineData(1403, 12, 30, "2025-03-20")]
        [InlineData(1405, 1, 1, "2026-03-21")]
        [InlineData(1, 1, 1, "0622-03-22")]
        public void Converts_both_ways(int y, int m, int d, string gregorian)
        {
            var g = DateTime.ParseExact(gregorian, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            Assert.Equal(g, JalaliCalendar.ToGregorian(y, m, d));
            Assert.Equal(g, new JDate(y, m, d).ToGregorian());
            var j = JalaliCalendar.FromGregorian(g.AddHours(23.9));   // the time of day is ignored
            Assert.Equal((y, m, d), (j.Year, j.Month, j.Day));
        }

        [Fact]
        public void Every_day_of_years_1_to_3177_follows_the_previous_one()
        {
            var prev = JalaliCalendar.FromGregorian(JalaliCalendar.ToGregorian(1, 1, 1));
            var end = JalaliCalendar.ToGregorian(3177, 12, 29);
            for (var g = JalaliCalendar.ToGregorian(1, 1, 2); g <= end; g = g.AddDays(1))
            {
                var j = JalaliCalendar.FromGregorian(g);
                bool next = j.Day == prev.Day + 1 && j.Month == prev.Month && j.Year == prev.Year
                    || j.Day == 1 && prev.Day == JalaliCalendar.DaysInMonth(prev.Year, prev.Month)
                       && (j.Month == prev.Month + 1 && j.Year == prev.Year || j.Month == 1 && prev.Month == 12 && j.Year == prev.Year + 1);
                if (!next || j.ToGregorian() != g) Assert.Fail(prev + " then " + j + " at " + g.ToString("yyyy-MM-dd"));
                prev = j;
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => JalaliCalendar.FromGregorian(new DateTime(622, 3, 21)));
            Assert.Throws<ArgumentOutOfRangeException>(() => JalaliCalendar.FromGregorian(JalaliCalendar.ToGregorian(3177, 12, 29).AddDays(1)));
        }

        [Theory]
        [InlineData(1404, 12, 30)]
        [InlineData(1403, 7, 31)]
        [InlineData(1403, 13, 1)]
        [InlineData(1403, 1, 0)]
        [InlineData(0, 1, 1)]
        [InlineData(3178, 1, 1)]
        [InlineData(99999, 1, 1)]
        public void Invalid_dates_throw_and_are_not_valid(int y, int m, int d)
        {
            Assert.False(JalaliCalendar.IsValid(y, m, d));
            Assert.Throws<ArgumentOutOfRangeException>(() => new JDate(y, m, d));
            Assert.Throws<ArgumentOutOfRangeException>(() => JalaliCalendar.ToGregorian(y, m, d));
        }

        [Fact]
        public void Weekday_counts_from_Saturday()
        {
            Assert.Equal(0, JalaliCalendar.PersianWeekday(new DateTime(2026, 12, 5)));
            Assert.Equal("جمعه", JalaliCalendar.WeekdayNames[JalaliCalendar.PersianWeekday(new DateTime(2026, 12, 11))]);
        }

        [Theory]
        [InlineData("1403/5/12", "1403/05/12")]
        [InlineData("\u200F۱۴۰۳-۰۵-۱۲ ", "1403/05/12")]   // Persian digits, a direction mark, dashes
        [InlineData("14030512", "1403/05/12")]
        [InlineData(14030512.0, "1403/05/12")]
        [InlineData("030512", "1403/05/12")]
        [InlineData("03/05/12", "1403/05/12")]             // two-digit years: 0-49 → 14xx
        [InlineData("75/05/12", "1375/05/12")]             // 50-99 → 13xx
        [InlineData(45506.75, "1403/05/12")]               // Excel serial, time ignored
        [InlineData(1.0, "1278/10/10")]
        public void ParseJalali_reads(object input, string expected)
        {
            Assert.Equal(expected, DateInput.ParseJalali(input).ToString());
        }

        [Fact]
        public void ParseJalali_century_completes_two_digit_years()
        {
            Assert.Equal("1303/05/12", DateInput.ParseJalali("03/05/12", 1300).ToString());
        }

        [Theory]
        [InlineData(null)]
        [InlineData(true)]
        [InlineData("abc")]
        [InlineData("1403/05")]
        [InlineData("1404/12/30")]
        [InlineData(14031312.0)]
        [InlineData(0.0)]
        [InlineData(3000000.0)]
        public void ParseJalali_throws_on_anything_invalid(object input)
        {
            Assert.ThrowsAny<Exception>(() => DateInput.ParseJalali(input));
        }

        [Theory]
        [InlineData("۱۴۰۳/۵/۱۲", true, "1403", "5", "12")]
        [InlineData("1403.05.12", true, "1403", "05", "12")]
        [InlineData("1403/05", false, null, null, null)]
        [InlineData("1403/05/1a", false, null, null, null)]
        public void TrySplit_keeps_parts_as_typed(string s, bool ok, string y, string m, string d)
        {
            Assert.Equal(ok, DateInput.TrySplit(s, out var ys, out var ms, out var ds));
            Assert.Equal((y, m, d), (ys, ms, ds));
        }
    }
}
