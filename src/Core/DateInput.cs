/*
 * Reads Jalali dates out of whatever a worksheet cell or a dialog hands over, and writes them back
 * as slashed text. ParseJalali accepts slashed text ("1403/5/12", "۱۴۰۳/۰۵/۱۲", "03/05/12" with a
 * two-digit year), packed eight-digit dates (14030512 as a number or text, 030512 as six-digit
 * text), Excel serial numbers (a Gregorian day, converted) and DateTime values, and throws on
 * anything else or on a date that does not exist. Clean turns Persian and Arabic-Indic digits into
 * ASCII and drops invisible direction marks, so every parser here only sees '0' to '9'.
 */
using System;
using System.Globalization;
using System.Text;

namespace TaldaLor.Core
{
    internal static class DateInput
    {
        /// <summary>
        /// Parses a Jalali date. century, when given, is added to a one- or two-digit year (1400 +
        /// 3 = 1403); without it 0-49 become 14xx and 50-99 become 13xx. Throws on any failure.
        /// </summary>
        public static JDate ParseJalali(object value, int? century = null)
        {
            switch (value)
            {
                case JDate j: return j;
                case DateTime dt: return JalaliCalendar.FromGregorian(dt);
                case string s: return ParseText(s, century);
                case double d: return ParseNumber(d);
                case int _: case long _: case float _: case decimal _:
                    return ParseNumber(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
            throw new FormatException("not a Jalali date");
        }

        static JDate ParseText(string s, int? century)
        {
            s = Clean(s);
            if (TrySplit(s, out string y, out string m, out string d))
                return Make(y, m, d, century);
            if (IsDigits(s) && s.Length == 8) return Make(s.Substring(0, 4), s.Substring(4, 2), s.Substring(6, 2), century);
            if (IsDigits(s) && s.Length == 6) return Make(s.Substring(0, 2), s.Substring(2, 2), s.Substring(4, 2), century);
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) return ParseNumber(n);
            throw new FormatException("not a Jalali date: " + s);
        }

        static JDate ParseNumber(double d)
        {
            // A whole number with eight digits is a packed yyyymmdd Jalali date.
            if (d >= 10000101 && d <= 99991231 && d == Math.Floor(d))
            {
                int n = (int)d;
                return new JDate(n / 10000, n / 100 % 100, n % 100);
            }
            // Otherwise an Excel serial: a Gregorian day, the time of day ignored.
            if (d >= 1 && d < 2958466) return JalaliCalendar.FromGregorian(SerialToDate(d));
            throw new FormatException("not a Jalali date: " + d.ToString(CultureInfo.InvariantCulture));
        }

        static JDate Make(string ys, string ms, string ds, int? century)
        {
            int y = int.Parse(ys, CultureInfo.InvariantCulture);
            if (ys.Length <= 2) y += century ?? (y < 50 ? 1400 : 1300);
            return new JDate(y, int.Parse(ms, CultureInfo.InvariantCulture), int.Parse(ds, CultureInfo.InvariantCulture));
        }

        static bool IsDigits(string s)
        {
            if (s.Length == 0) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>"1403/05/12", or "03/05/12" (year modulo 100) when fourDigitYear is false.</summary>
        public static string FormatSlash(int y, int m, int d, bool fourDigitYear)
        {
            string ys = fourDigitYear ? y.ToString("0000", CultureInfo.InvariantCulture)
                                      : (y % 100).ToString("00", CultureInfo.InvariantCulture);
            return ys + "/" + m.ToString("00", CultureInfo.InvariantCulture) + "/" + d.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>Persian/Arabic-Indic digits → ASCII, invisible and direction marks removed, trimmed.</summary>
        public static string Clean(string s)
        {
            if (s == null) return null;
            var b = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                char c = ch;
                if (c >= '۰' && c <= '۹') c = (char)('0' + (c - '۰'));
                else if (c >= '٠' && c <= '٩') c = (char)('0' + (c - '٠'));
                else if (c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\u200E' || c == '\u200F' || c == '\uFEFF') continue;
                else if (c >= '\u202A' && c <= '\u202E' || c >= '\u2066' && c <= '\u2069') continue;
                b.Append(c);
            }
            return b.ToString().Trim();
        }

        /// <summary>
        /// Splits date-shaped text into its three digit groups, as typed (no padding), when it is
        /// exactly three runs of digits separated by '/', '-' or '.'.
        /// </summary>
        public static bool TrySplit(string s, out string y, out string m, out string d)
        {
            y = m = d = null;
            if (s == null) return false;
            string[] p = Clean(s).Split('/', '-', '.');
            if (p.Length != 3 || !IsDigits(p[0]) || !IsDigits(p[1]) || !IsDigits(p[2])) return false;
            if (p[0].Length > 4 || p[1].Length > 2 || p[2].Length > 2) return false;
            y = p[0]; m = p[1]; d = p[2];
            return true;
        }

        /// <summary>Excel serial → the Gregorian day it falls on (the fraction, the time, is dropped).</summary>
        public static DateTime SerialToDate(double serial) { return DateTime.FromOADate(Math.Floor(serial)).Date; }
    }
}
