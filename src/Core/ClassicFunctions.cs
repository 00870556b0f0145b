/*
 * The logic behind the classic (free) date worksheet functions in ClassicUdfs, and the long date
 * text the Ctrl+Shift+J command writes. Jalali inputs go through DateInput.ParseJalali; the
 * functions that take a Gregorian date (J_JALALDATE, JalaliDate) read it with their own
 * ParseGregorian, because a Gregorian "2024/08/02" or 20240802 would otherwise be read as a
 * Jalali date. Results are text ("1403/05/12", "03/05/12", "14030512"), except the weekday number
 * and the day count. Anything unreadable throws, which the UDF layer turns into #VALUE!.
 */
using System;
using System.Globalization;

namespace TaldaLor.Core
{
    internal static class ClassicFunctions
    {
        static string Fmt(JDate j, int mode) { return DateInput.FormatSlash(j.Year, j.Month, j.Day, mode == 1); }

        /// <summary>yyyyMMdd, or yyMMdd when not long.</summary>
        static string Packed(int y, int m, int d, bool longYear)
        {
            return DateInput.FormatSlash(y, m, d, longYear).Replace("/", "");
        }

        static bool IsLong(string mode) { return string.Equals((mode ?? "").Trim(), "long", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// A Gregorian date from a real date, an Excel serial, a packed yyyymmdd number or text, or
        /// "y/m/d" text (a two-digit year is 20xx below 50, else 19xx).
        /// </summary>
        static DateTime ParseGregorian(object value)
        {
            if (value is DateTime dt) return dt.Date;
            if (value is string s)
            {
                s = DateInput.Clean(s);
                if (DateInput.TrySplit(s, out string ys, out string ms, out string ds))
                {
                    int y = int.Parse(ys, CultureInfo.InvariantCulture);
                    if (ys.Length <= 2) y += y < 50 ? 2000 : 1900;
                    return new DateTime(y, int.Parse(ms, CultureInfo.InvariantCulture), int.Parse(ds, CultureInfo.InvariantCulture));
                }
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
                    throw new FormatException("not a Gregorian date: " + s);
                value = n;
            }
            if (value is double d)
            {
                if (d >= 10000101 && d <= 99991231 && d == Math.Floor(d))
                {
                    int n = (int)d;
                    return new DateTime(n / 10000, n / 100 % 100, n % 100);
                }
                if (d >= 1 && d < 2958466) return DateInput.SerialToDate(d);
            }
            throw new FormatException("not a Gregorian date");
        }

        public static string J_TODAY(int mode, DateTime today) { return Fmt(JalaliCalendar.FromGregorian(today), mode); }

        /// <summary>0 → 0..6 from Saturday, 1 → the day's name, other codes as Excel's WEEKDAY.</summary>
        public static object J_WEEKDAY(object jdate, int mode)
        {
            DateTime g = DateInput.ParseJalali(jdate).ToGregorian();
            if (mode == 0) return JalaliCalendar.PersianWeekday(g);
            if (mode == 1) return JalaliCalendar.WeekdayNames[JalaliCalendar.PersianWeekday(g)];
            return JalaliExcelFunctions.WeekdayExcel(g, mode);
        }

        /// <summary>"1403/5/2" → 14030502 (a number, as packed dates are read back).</summary>
        public static double J_NORMDATE(object jdate)
        {
            JDate j = DateInput.ParseJalali(jdate);
            return j.Year * 10000 + j.Month * 100 + j.Day;
        }

        public static string J_ADDDAY(object jdate, int days, int mode)
        {
            return Fmt(JalaliCalendar.FromGregorian(DateInput.ParseJalali(jdate).ToGregorian().AddDays(days)), mode);
        }

        public static string J_SUBDAY(object jdate, int days, int mode) { return J_ADDDAY(jdate, -days, mode); }

        /// <summary>Days from jdate1 to jdate2.</summary>
        public static int J_DIFF(object jdate1, object jdate2) { return JalaliExcelFunctions.J_DAYS(jdate2, jdate1); }

        public static string J_JALALDATE(object gdate, int mode) { return Fmt(JalaliCalendar.FromGregorian(ParseGregorian(gdate)), mode); }

        public static string J_GREGORIANDATE(object jdate, int mode)
        {
            DateTime g = DateInput.ParseJalali(jdate).ToGregorian();
            return DateInput.FormatSlash(g.Year, g.Month, g.Day, mode == 1);
        }

        /// <summary>
        /// Date in words: 0 «12 مرداد 1403», 1 «دوازدهم مرداد یک هزار و چهارصد و سه», 2 the same
        /// preceded by the weekday. century completes a two-digit year.
        /// </summary>
        public static string TbH(object jdate, int mode, int century)
        {
            JDate j = DateInput.ParseJalali(jdate, century);
            string month = JalaliCalendar.MonthNames[j.Month - 1];
            if (mode == 0) return j.Day.ToString(CultureInfo.InvariantCulture) + " " + month + " " + j.Year.ToString(CultureInfo.InvariantCulture);
            string words = PersianNumberWords.DayOrdinal(j.Day) + " " + month + " "
                + PersianNumberWords.IntegerWords(j.Year.ToString(CultureInfo.InvariantCulture));
            if (mode == 1) return words;
            if (mode == 2) return JalaliCalendar.WeekdayNames[JalaliCalendar.PersianWeekday(j.ToGregorian())] + "، " + words;
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        /// <summary>"14030512" → "1403/05/12".</summary>
        public static string FDate(object jdate) { return DateInput.ParseJalali(jdate).ToString(); }

        /// <summary>Gregorian 20240802 → Jalali "14030512" ("030512" unless mode is "long").</summary>
        public static string JalaliDate(object gdate, string mode)
        {
            JDate j = JalaliCalendar.FromGregorian(ParseGregorian(gdate));
            return Packed(j.Year, j.Month, j.Day, IsLong(mode));
        }

        /// <summary>Jalali 14030512 → Gregorian "20240802" ("240802" unless mode is "long").</summary>
        public static string GregorianDate(object jdate, string mode)
        {
            DateTime g = DateInput.ParseJalali(jdate).ToGregorian();
            return Packed(g.Year, g.Month, g.Day, IsLong(mode));
        }

        /// <summary>Today as Jalali text with the long (4-digit) year for Ctrl+Shift+J: "1405/09/20".</summary>
        public static string TodayLongText(DateTime today) { return J_TODAY(1, today); }
    }
}
