/*
 * Cleans a single cell value step by step according to CleanOptions. Clean runs the text rules in
 * a fixed order: Arabic letters, digits, invisible characters, then spaces. It then tries to read
 * the result as a mobile number, then a national code (IranIds.IsCodeMelli), then a plain number,
 * and returns the first that matches. Each rule that changes the value adds its index in RuleNames
 * to the optional applied list. Whole, non-negative doubles skip the text rules and only go
 * through the mobile and national-code checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TaldaLor.Core
{
    /// <summary>
    /// پاکسازی متن.
    ///
    /// هر قاعده یک تابع خالص است که متن می‌گیرد و متن برمی‌گرداند،
    /// و شمارهٔ قاعده‌های اعمال‌شده گزارش می‌شود.
    /// ورودی/خروجی خالص است؛ هیچ وابستگی به Excel ندارد.
    /// </summary>
    internal sealed class CleanOptions
    {
        public bool ArabicLetters = true;            // ی/ك عربی → فارسی
        public DigitTarget Digits = DigitTarget.Latin;
        public bool Spaces = true;                   // فاصلهٔ تکراری/ابتدا/انتها
        public bool Invisible = true;                // کاراکترهای نامرئی و جهت‌نما
        public bool TextToNumber;                    // «۳۰۰۰» → 3000
        public bool CodeMelli;                       // کد ملی → ۱۰ رقمی با صفرهای ابتدا
        public bool Mobile;                          // «+98 912 000 0000» → 09120000000
    }

    internal static class TextCleaner
    {
        /// <summary>
        /// Each rule's position in this array is the number that Clean adds to applied: 0 Arabic
        /// letters, 1 digits, 2 spaces, 3 invisible characters, 4 text to number, 5 national code,
        /// 6 mobile. A rule must keep its position, or the counts will be reported under the wrong
        /// name.
        /// </summary>
        public static readonly string[] RuleNames = { "ی و ک عربی", "ارقام", "فاصله\u200cها", "کاراکترهای نامرئی",
            "متن به عدد", "کد ملی", "موبایل" };

        /// <summary>یک مقدار را قانون به قانون تغییر می‌دهد. شمارهٔ قانون‌های اعمال‌شده به applied اضافه می‌شود.</summary>
        public static object Clean(object value, CleanOptions o, List<int> applied = null)
        {
            if (value == null) return null;
            if (value is double)
            {
                double d = (double)value;
                // Fractional or negative doubles are returned untouched. A whole double is written
                // out without a decimal point so it can be matched as a mobile number or national
                // code, and a match is returned as a string. For example, 9120000000 becomes
                // "09120000000" unless national codes are also on and the value passes
                // IranIds.IsCodeMelli.
                if (d != Math.Floor(d) || d < 0) return value;
                string ds = ((long)d).ToString(CultureInfo.InvariantCulture);
                if (o.Mobile) { string m = Mobile(ds, o.CodeMelli); if (m != null) { if (applied != null) applied.Add(6); return m; } }
                if (o.CodeMelli) { string cm = CodeMelli(ds); if (cm != null) { if (applied != null) applied.Add(5); return cm; } }
                return value;
            }
            var s = value as string;
            if (s == null) return value;
            if (o.ArabicLetters) { var a = Arabic(s); if (a != s) { if (applied != null) applied.Add(0); s = a; } }
            if (o.Digits != DigitTarget.Off) { var g = DigitsTo(s, o.Digits); if (g != s) { if (applied != null) applied.Add(1); s = g; } }
            // Invisible runs before Spaces so that removing a character from between two spaces,
            // or removing a zero-width non-joiner next to a space, leaves a double space that
            // Spaces then collapses.
            if (o.Invisible) { var i = Invisible(s); if (i != s) { if (applied != null) applied.Add(3); s = i; } }
            if (o.Spaces) { var p = Spaces(s); if (p != s) { if (applied != null) applied.Add(2); s = p; } }

            // The digit string always uses ASCII digits and ignores the separators OnlyDigits
            // allows, even when the Digits option is off. Any other character makes it null, which
            // skips the mobile and national-code checks.
            var digitsOnly = OnlyDigits(DigitsTo(s, DigitTarget.Latin), true);
            // A match returns at once and skips TextToNumber. The rule index is recorded only when
            // the result is different from the already-cleaned text.
            if (o.Mobile && digitsOnly != null) { var mobile = Mobile(digitsOnly, o.CodeMelli); if (mobile != null) { if (mobile != s && applied != null) applied.Add(6); return mobile; } }
            if (o.CodeMelli && digitsOnly != null) { string cm = CodeMelli(digitsOnly); if (cm != null) { if (cm != s && applied != null) applied.Add(5); return cm; } }
            // TextToNumber comes last, and a match returns a double instead of text.
            if (o.TextToNumber) { var d = ToNumber(s); if (d != null) { if (applied != null) applied.Add(4); return d.Value; } }
            return s;
        }

        public static string Arabic(string s)
        {
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
                b.Append(c == 'ي' || c == 'ى' ? 'ی' : c == 'ك' ? 'ک' : c);
            return b.ToString();
        }

        public static string DigitsTo(string s, DigitTarget target)
        {
            var b = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Each digit from the three supported scripts becomes its value 0 to 9, kept as a
                // char. 255 marks a character that is not a digit, and it is copied as is. For any
                // target other than Persian, ASCII digits are written.
                char digit = ch >= '0' && ch <= '9' ? (char)(ch - '0') : ch >= '۰' && ch <= '۹' ? (char)(ch - '۰') : ch >= '٠' && ch <= '٩' ? (char)(ch - '٠') : (char)255;
                if (digit == 255) b.Append(ch);
                else b.Append(target == DigitTarget.Persian ? (char)('۰' + digit) : (char)('0' + digit));
            }
            return b.ToString();
        }

        /// <summary>حذف کاراکترهای نامرئی و جهت‌نما و کشیدگی؛ نیم‌فاصلهٔ تکراری یا کنار فاصله و نیم‌فاصلهٔ دو سر حذف می‌شود.</summary>
        public static string Invisible(string s)
        {
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Directional marks, the zero-width space, the zero-width joiner, the byte-order
                // mark, tatweel, the embedding and override characters U+202A to U+202E and the
                // isolates U+2066 to U+2069 are all removed completely.
                if (c == '\u200E' || c == '\u200F' || c == '\u200B' || c == '\u200D' || c == '\uFEFF' || c == 'ـ') continue;
                if (c >= '\u202A' && c <= '\u202E') continue;
                if (c >= '\u2066' && c <= '\u2069') continue;
                // The zero-width non-joiner is kept between letters but never doubled or placed
                // beside a space. For example, "a" followed by two of them and a space becomes "a
                // b": the second one is skipped, and the space removes the first.
                if (c == '\u200C' && b.Length > 0 && (b[b.Length - 1] == '\u200C' || b[b.Length - 1] == ' ')) continue;
                if (c == ' ' && b.Length > 0 && b[b.Length - 1] == '\u200C') b.Length--;
                b.Append(c);
            }
            return b.ToString().Trim('\u200C');
        }

        public static string Spaces(string s)
        {
            var b = new StringBuilder(s.Length);
            bool prevSpace = false;
            foreach (char c in s)
            {
                // No-break space, tab, figure space and narrow no-break space all count as spaces.
                // Leading spaces are dropped because of the length check, runs of spaces collapse
                // to one, and trailing spaces are trimmed.
                char n = c == '\u00A0' || c == '\t' || c == '\u2007' || c == '\u202F' ? ' ' : c;
                if (n == ' ') { if (!prevSpace && b.Length > 0) b.Append(' '); prevSpace = true; }
                else { b.Append(n); prevSpace = false; }
            }
            return b.ToString().TrimEnd(' ');
        }

        /// <summary>فقط رقم، با جداکننده‌های مجاز (فاصله - ( ) .) و «+» ابتدا به‌جای 00؛ اگر چیز دیگری باشد یا رقمی نباشد: null.</summary>
        private static string OnlyDigits(string s, bool allowSeparators)
        {
            var b = new StringBuilder();
            foreach (char c in s)
            {
                // Spaces, hyphens, parentheses and dots are skipped only when allowSeparators is
                // set. A "+" becomes "00" only when no digit has been kept yet. For example, "+98
                // 912 000 0000" becomes "00989120000000", which is 14 digits.
                if (c >= '0' && c <= '9') { b.Append(c); continue; }
                if (allowSeparators && (c == ' ' || c == '-' || c == '(' || c == ')' || c == '.')) continue;
                if (allowSeparators && c == '+' && b.Length == 0) { b.Append("00"); continue; }
                return null;
            }
            return b.Length == 0 ? null : b.ToString();
        }

        public static string Mobile(string digits, bool codeMelliAlsoOn)
        {
            if (digits == null) return null;
            string num = null;
            // Accepted forms: 11 digits starting "09", 12 digits starting "989", 14 digits
            // starting "00989", or 10 digits starting "9". Each is cut to the ten digits from the
            // 9 onward and given a leading "0", so "989120000000" becomes "09120000000".
            if (digits.Length == 11 && digits.StartsWith("09")) num = digits.Substring(1);
            else if (digits.Length == 12 && digits.StartsWith("989")) num = digits.Substring(2);
            else if (digits.Length == 14 && digits.StartsWith("00989")) num = digits.Substring(4);
            else if (digits.Length == 10 && digits[0] == '9')
            {
                // A bare 10-digit value that passes the national-code check is left for the
                // national-code rule when that rule is also on. Returning null here lets Clean
                // move on to it.
                if (codeMelliAlsoOn && IranIds.IsCodeMelli(digits)) return null;
                num = digits;
            }
            return num == null ? null : "0" + num;
        }

        /// <summary>کد ملی معتبر ۱۰ رقمی با صفرهای ابتدا؛ وگرنه null.</summary>
        public static string CodeMelli(string digits)
        {
            // Only 8 to 10 digits are accepted. Shorter values are padded with leading zeros to 10
            // digits, so "12345678" is checked as "0012345678".
            if (digits == null || digits.Length < 8 || digits.Length > 10) return null;
            string pad = digits.PadLeft(10, '0');
            return IranIds.IsCodeMelli(pad) ? pad : null;
        }

        /// <summary>اگر متن عدد باشد مقدار عددی، وگرنه null.</summary>
        public static double? ToNumber(string s)
        {
            var raw = DigitsTo(s, DigitTarget.Latin).Trim();
            // Text containing "/" is rejected before ToNumberString, because that method would
            // treat "/" as a decimal point and could turn a date into a fraction.
            if (raw.Length == 0 || raw.IndexOf('/') >= 0) return null;   // «۲/۱۰» ممکن است تاریخ باشد
            double v;
            try
            {
                string norm = PersianNumberWords.ToNumberString(raw);
                string whole = norm.TrimStart('-').Split('.')[0];
                // A whole part with a leading zero and more than one digit, such as "007", stays
                // text. More than 15 whole digits also stays text. Any exception while normalizing
                // or parsing, including FormatException, gives null.
                if (whole.Length > 1 && whole[0] == '0') return null;     // 007 → متن
                if (whole.Length > 15) return null;                        // بیش از دقت double
                v = double.Parse(norm, CultureInfo.InvariantCulture);
            }
            catch { return null; }
            return v;
        }
    }
}
