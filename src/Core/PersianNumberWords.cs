/*
 * Turns numbers into Persian words. The public entry points (Horof for whole numbers, AbH for
 * decimals, DayOrdinal for day numbers) first bring their input into a plain invariant digit
 * string with ToNumberString. They then pass the digits to IntegerWords, which uses the recursive
 * Core to build the words from the Ones, Tens and Hundreds tables and the thousand, million and
 * milliard group names. Squeeze removes the doubled or outer spaces that the joins can leave. None
 * of the methods keep any state, so they can be called in any order.
 */
using System;
using System.Globalization;
using System.Text;

namespace TaldaLor.Core
{
    /// <summary>
    /// تبدیل عدد به حروف فارسی: عدد صحیح، منفی، ممیز و گروه‌های هزارگان، و روز ترتیبی.
    /// عدد همیشه با invariant-culture خوانده می‌شود.
    /// </summary>
    internal static class PersianNumberWords
    {
        public const string Negative = "منفی";
        public const string DecimalPoint = "ممیز";

        /// <summary>
        /// Ones covers every value from 0 to 19, so Core can index anything under twenty directly.
        /// Tens and Hundreds are indexed by one digit and leave slot 0 empty, because Core never
        /// looks up a zero tens or hundreds digit.
        /// </summary>
        private static readonly string[] Ones = { "صفر","یک","دو","سه","چهار","پنج","شش","هفت","هشت","نه",
            "ده","یازده","دوازده","سیزده","چهارده","پانزده","شانزده","هفده","هجده","نوزده" };
        private static readonly string[] Tens = { "","ده","بیست","سی","چهل","پنجاه","شصت","هفتاد","هشتاد","نود" };
        private static readonly string[] Hundreds = { "","یکصد","دویست","سیصد","چهارصد","پانصد","ششصد","هفتصد","هشتصد","نهصد" };
        /// <summary>
        /// This table is indexed by the number of fractional digits, from 1 to 5. AbH cuts the
        /// fraction to five digits, so the index stays in range.
        /// </summary>
        private static readonly string[] FractionUnits = { "", "دهم", "صدم", "هزارم", "ده هزارم", "صد هزارم" };

        /// <summary>حروف عدد صحیح.</summary>
        public static string IntegerWords(string digits)
        {
            // Leading zeros are stripped first, so null, empty and all-zero input all give the
            // zero word instead of reaching Core.
            digits = (digits ?? "").TrimStart('0');
            if (digits.Length == 0) return Ones[0];
            return Squeeze(Core(digits));
        }

        /// <summary>
        /// Core splits off the lowest group and recurses on the high part. For example, 1234567 has
        /// length 7, so it uses step 6 with the million word: high "1" and low "234567". The low
        /// part recurses with step 3 and the thousand word: high "234" and low "567". The pieces
        /// are joined with " و ".
        /// </summary>
        private static string Core(string n)
        {
            n = n.TrimStart('0');
            if (n.Length == 0) return Ones[0];
            int len = n.Length;
            if (len <= 3)
            {
                // Only one to three digits reach this point, so the int parse cannot overflow.
                // Under 20 the value comes from Ones. Under 100 it is the tens word, plus the ones
                // word when that digit is not zero. Otherwise it is the hundreds word, followed by
                // a recursive call on the remainder when the remainder is not zero.
                int v = int.Parse(n, CultureInfo.InvariantCulture);
                if (v < 20) return Ones[v];
                if (v < 100) return v % 10 == 0 ? Tens[v / 10] : Tens[v / 10] + " و " + Ones[v % 10];
                return v % 100 == 0 ? Hundreds[v / 100] : Hundreds[v / 100] + " و " + Core((v % 100).ToString(CultureInfo.InvariantCulture));
            }
            int step; string name;
            if (len <= 6) { step = 3; name = "هزار"; }
            else if (len <= 9) { step = 6; name = "میلیون"; }
            else { step = 9; name = "میلیارد"; }
            // Past nine digits the step stays 9, so the high part can be longer than three digits
            // and recurses into its own groups. For example, a 13-digit value gives a four-digit
            // high part that is read as thousands before the milliard word.
            string high = n.Substring(0, len - step);
            // When the low group is all zeros, only the high part and the group name are written,
            // with no trailing " و ".
            string low = n.Substring(len - step).TrimStart('0');
            return low.Length == 0 ? Core(high) + " " + name : Core(high) + " " + name + " و " + Core(low);
        }

        /// <summary>حروف عدد صحیح، با «منفی» برای عدد منفی. عدد اعشاری با بخش کسری غیرصفر پذیرفته نمی‌شود.</summary>
        public static string Horof(object number)
        {
            string s = ToNumberString(number);
            // The sign is removed before reading the digits. "-0" therefore gives the plain zero
            // word with no negative prefix.
            bool neg = s.StartsWith("-");
            if (neg) s = s.Substring(1);
            if (s.IndexOf('.') >= 0)
            {
                // A fraction made only of zeros is accepted and dropped: "12.50" throws, but
                // "12.00" reads as twelve. Any nonzero fractional digit throws FormatException.
                if (s.Substring(s.IndexOf('.') + 1).TrimEnd('0').Length > 0)
                    throw new FormatException("Horof works on whole numbers; use AbH for decimals.");
                s = s.Substring(0, s.IndexOf('.'));
            }
            var words = IntegerWords(s);
            return (neg && words != Ones[0]) ? Negative + " " + words : words;
        }

        /// <summary>حروف عدد اعشاری: بخش صحیح، «ممیز» و بخش کسری تا پنج رقم با واحد دهم/صدم/...</summary>
        public static string AbH(object number)
        {
            string s = ToNumberString(number);
            bool neg = s.StartsWith("-");
            if (neg) s = s.Substring(1);

            string ip = s, fp = "";
            int dot = s.IndexOf('.');
            // The fraction is cut, not rounded, to five digits. Trailing zeros are kept, so "3.50"
            // gives fp "50" and reads as fifty hundredths.
            if (dot >= 0) { ip = s.Substring(0, dot); fp = s.Substring(dot + 1); if (fp.Length > 5) fp = fp.Substring(0, 5); }
            bool intZero = ip.TrimStart('0').Length == 0;
            bool fracZero = fp.TrimStart('0').Length == 0;
            // If the fraction is zero, only the whole part is read. If the whole part is zero,
            // only the fraction and its unit are read: "0.5" reads as five tenths. Otherwise both
            // parts are joined with the decimal word: "3.25" reads as three, the decimal word,
            // then twenty-five hundredths.
            string text = fracZero ? IntegerWords(ip)
                : (intZero ? IntegerWords(fp) + " " + FractionUnits[fp.Length]
                : IntegerWords(ip) + " " + DecimalPoint + " " + IntegerWords(fp) + " " + FractionUnits[fp.Length]);
            // A value that is zero in both parts gets no negative prefix, so "-0.00" reads as
            // plain zero.
            if (neg && !(intZero && fracZero)) text = Negative + " " + text;
            return Squeeze(text);
        }

        /// <summary>روز ترتیبی با پسوند «م»؛ سوم، بیست و سوم و سی ام جداگانه.</summary>
        public static string DayOrdinal(int day)
        {
            // These three days use fixed strings. Every other day gets the suffix appended to its
            // cardinal words, so 5 gives the word for five followed by the suffix.
            switch (day)
            {
                case 3: return "سوم";
                case 23: return "بیست و سوم";
                case 30: return "سی ام";
                default: return IntegerWords(day.ToString(CultureInfo.InvariantCulture)) + "م";
            }
        }

        /// <summary>مقدار را به رشتهٔ عددی invariant تبدیل می‌کند؛ جداکنندهٔ هزارگان حذف و ممیز فارسی یا «/» به نقطه تبدیل می‌شود.</summary>
        public static string ToNumberString(object number)
        {
            // Typed numbers skip text cleaning. A double goes through decimal before it is
            // formatted. NaN, infinity, null and bool all throw.
            if (number == null) throw new FormatException("Empty value");
            if (number is double) { double d = (double)number; if (double.IsNaN(d) || double.IsInfinity(d)) throw new FormatException("Not a number"); return ((decimal)d).ToString(CultureInfo.InvariantCulture); }
            if (number is decimal) return ((decimal)number).ToString(CultureInfo.InvariantCulture);
            if (number is int) return ((int)number).ToString(CultureInfo.InvariantCulture);
            if (number is long) return ((long)number).ToString(CultureInfo.InvariantCulture);
            if (number is bool) throw new FormatException("Boolean is not a number");

            // Any other value is formatted with the invariant culture and passed through
            // DateInput.Clean. After that, commas, the Arabic thousands separator, the Arabic
            // comma and spaces are dropped, and the Arabic decimal separator or "/" becomes ".".
            string s = DateInput.Clean(Convert.ToString(number, CultureInfo.InvariantCulture));
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == ',' || c == '\u066C') continue;
                if (c == '\u060C' || c == ' ') continue;
                b.Append(c == '\u066B' || c == '/' ? '.' : c);
            }
            s = b.ToString();
            // After an optional leading "+" or "-", only ASCII digits and at most one dot may
            // remain, with at least one digit. Anything else throws FormatException with the
            // original value.
            if (s.StartsWith("+")) s = s.Substring(1);
            bool neg = s.StartsWith("-");
            int dots = 0, digits = 0;
            for (int i = neg ? 1 : 0; i < s.Length; i++)
            {
                if (s[i] == '.') { if (++dots > 1) throw new FormatException("Bad number: " + number); }
                else if (s[i] < '0' || s[i] > '9') throw new FormatException("Bad number: " + number);
                else digits++;
            }
            if (digits == 0) throw new FormatException("Bad number: " + number);
            // A leading dot gets a zero in front of it: ".5" becomes "0.5" and "-.5" becomes
            // "-0.5". The validation above guarantees there is only one dot to replace.
            if (s.StartsWith("-.") || s.StartsWith(".")) s = s.Replace(".", "0.");
            return s;
        }

        /// <summary>حذف فاصلهٔ ابتدا/انتها و فشرده کردن فاصله‌های تکراری.</summary>
        public static string Squeeze(string s)
        {
            var b = new StringBuilder(s.Length);
            bool pending = false;
            // Input is trimmed first, then each run of spaces is cut down to one.
            foreach (char c in s.Trim())
            {
                if (c == ' ') { if (!pending) b.Append(c); pending = true; }
                else { b.Append(c); pending = false; }
            }
            return b.ToString();
        }
    }
}
