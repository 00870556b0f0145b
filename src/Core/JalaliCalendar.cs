/*
 * The Jalali (Solar Hijri) calendar itself. JDate is a checked y/m/d value; JalaliCalendar converts
 * between it and Gregorian DateTime values and answers the month-length, leap-year and weekday
 * questions. The calendar is arithmetic: the leap years come from the published table of 33-year
 * cycle breaks (Borkowski), valid for Jalali years 1 to 3177, which is the range every caller
 * uses. Farvardin 1 of a year is found as a day of March, and the rest of the year is counted
 * from there (six 31-day months, five of 30, Esfand 29 or 30).
 */
using System;
using System.Globalization;

namespace TaldaLor.Core
{
    internal struct JDate
    {
        public readonly int Year, Month, Day;

        public JDate(int y, int m, int d)
        {
            if (!JalaliCalendar.IsValid(y, m, d))
                throw new ArgumentOutOfRangeException(nameof(d), "invalid Jalali date " + y + "/" + m + "/" + d);
            Year = y; Month = m; Day = d;
        }

        public DateTime ToGregorian() { return JalaliCalendar.ToGregorian(Year, Month, Day); }

        // "1403/05/12": always a four-digit year, so DateInput.ParseJalali reads it back unchanged.
        public override string ToString() { return DateInput.FormatSlash(Year, Month, Day, true); }
    }

    internal static class JalaliCalendar
    {
        public const int MinYear = 1, MaxYear = 3177;

        public static readonly string[] MonthNames =
        {
            "فروردین", "اردیبهشت", "خرداد", "تیر", "مرداد", "شهریور",
            "مهر", "آبان", "آذر", "دی", "بهمن", "اسفند"
        };

        // Index = PersianWeekday: 0 Saturday … 6 Friday.
        public static readonly string[] WeekdayNames =
        {
            "شنبه", "یکشنبه", "دوشنبه", "سه\u200Cشنبه", "چهارشنبه", "پنجشنبه", "جمعه"
        };

        // Jalali years at which the 33-year leap pattern restarts; the last entry is the first
        // year the table no longer covers.
        static readonly int[] Breaks =
            { -61, 9, 38, 199, 426, 686, 756, 818, 1111, 1181, 1210, 1635, 2060, 2097, 2192, 2262, 2324, 2394, 2456, 3178 };

        /// <summary>
        /// For Jalali year jy: whether it is leap, and the March day of the Gregorian year jy+621 on
        /// which its Farvardin 1 falls.
        /// </summary>
        static void Cal(int jy, out bool leap, out int march)
        {
            CheckYear(jy);
            int gy = jy + 621, leapJ = -14, jp = Breaks[0], jump = 0;
            for (int i = 1; i < Breaks.Length; i++)
            {
                int jm = Breaks[i];
                jump = jm - jp;
                if (jy < jm) break;
                leapJ += jump / 33 * 8 + jump % 33 / 4;
                jp = jm;
            }
            int n = jy - jp;
            // Leap days counted up to jy, and the Gregorian leap days up to gy.
            leapJ += n / 33 * 8 + (n % 33 + 3) / 4;
            if (jump % 33 == 4 && jump - n == 4) leapJ++;
            int leapG = gy / 4 - (gy / 100 + 1) * 3 / 4 - 150;
            march = 20 + leapJ - leapG;
            if (jump - n < 6) n = n - jump + (jump + 4) / 33 * 33;
            int r = ((n + 1) % 33 - 1) % 4;
            leap = r == 0;
        }

        static void CheckYear(int jy)
        {
            if (jy < MinYear || jy > MaxYear) throw new ArgumentOutOfRangeException(nameof(jy), "Jalali year out of range: " + jy);
        }

        static DateTime Nowruz(int jy) { Cal(jy, out _, out int march); return new DateTime(jy + 621, 3, 1).AddDays(march - 1); }

        public static bool IsLeapYear(int y) { Cal(y, out bool leap, out _); return leap; }

        public static int DaysInMonth(int y, int m)
        {
            if (m < 1 || m > 12) throw new ArgumentOutOfRangeException(nameof(m), "month out of range: " + m);
            if (m == 12) return IsLeapYear(y) ? 30 : 29;
            CheckYear(y);
            return m <= 6 ? 31 : 30;
        }

        public static bool IsValid(int y, int m, int d)
        {
            return y >= MinYear && y <= MaxYear && m >= 1 && m <= 12 && d >= 1 && d <= DaysInMonth(y, m);
        }

        /// <summary>The Gregorian date (midnight) of a Jalali date; throws when the date is invalid.</summary>
        public static DateTime ToGregorian(int y, int m, int d)
        {
            if (!IsValid(y, m, d)) throw new ArgumentOutOfRangeException(nameof(d), "invalid Jalali date " + y + "/" + m + "/" + d);
            int dayOfYear = m <= 7 ? (m - 1) * 31 : 186 + (m - 7) * 30;
            return Nowruz(y).AddDays(dayOfYear + d - 1);
        }

        /// <summary>The Jalali date of a Gregorian day; the time of day is ignored.</summary>
        public static JDate FromGregorian(DateTime g)
        {
            g = g.Date;
            int jy = g.Year - 621;
            if (jy > MaxYear || jy >= MinYear && g < Nowruz(jy)) jy--;
            if (jy < MinYear) throw new ArgumentOutOfRangeException(nameof(g), "before the Jalali calendar: " + g.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            int k = (int)(g - Nowruz(jy)).TotalDays;
            int m, d;
            if (k < 186) { m = k / 31 + 1; d = k % 31 + 1; }
            else { k -= 186; m = k / 30 + 7; d = k % 30 + 1; }
            return new JDate(jy, m, d);   // throws past the end of year 3177
        }

        /// <summary>0 = Saturday … 6 = Friday.</summary>
        public static int PersianWeekday(DateTime g) { return ((int)g.DayOfWeek + 1) % 7; }
    }
}
