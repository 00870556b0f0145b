/*
 * Reads a cell value that may hold a date and returns a SmartDateResult with the Gregorian date,
 * the kind of input it was recognised as, and a note on any guess that was made. Parse chooses the
 * path by the value's type: a DateTime is used as is, a double goes to FromNumber, and a string
 * goes to FromText. FromText uses Normalize, then tries month names, then Latin text, then groups
 * of digits. Every path ends in Compact, Build or BuildTwoDigitYear, which check the day, month
 * and year and convert Jalali dates through JalaliCalendar. Output and OutputPreview turn a result back into a
 * cell value or a label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TaldaLor.Core
{
    /// <summary>
    /// تبدیل ورودی تاریخ به تاریخ درست — بدون هیچ وابستگی به Excel، نتیجه‌اش DateTime ساده است.
    /// تصمیم «عدد معمولی یا تاریخ» از نوع داده و قالب سلول می‌آید،
    /// و هر تصمیم مبهم در نتیجه گزارش می‌شود.
    /// </summary>
    internal sealed class SmartDateOptions
    {
        /// <summary>در تاریخ مبهم میلادی مثل ۰۵/۰۴/۲۰۲۵ ترتیب روز/ماه فرض می‌شود؛ در غیر این صورت ماه/روز.</summary>
        public bool AmbiguousDayFirst = true;
        /// <summary>سال دورقمی شمسی است (زیر ۵۰ قرن ۱۴، بقیه قرن ۱۳)؛ در غیر این صورت میلادی.</summary>
        public bool TwoDigitYearIsJalali = true;
        /// <summary>عدد زیر ۱۰۰۰۰۰ بدون قالب تاریخ هم عدد تاریخ اکسل در نظر گرفته شود.</summary>
        public bool NumbersAreExcelDates = true;
    }

    /// <summary>
    /// The kind says which path recognised the value. KindNames maps each kind to its display
    /// label, so a new member also needs an entry there.
    /// </summary>
    internal enum SmartKind
    {
        Empty,
        JalaliText,        // «۱۴۰۴/۴/۲۳»
        GregorianText,     // «2025-07-23»
        CompactNumber,     // 14040423 یا 140423
        ExcelDate,         // تاریخ واقعی یا عدد تاریخ اکسل
        MonthName,         // «۲۳ تیر ۱۴۰۴»
        Unknown
    }

    /// <summary>
    /// Ok is true exactly when Date is set. Fail always gives Unknown with no date. Make always
    /// carries a date.
    /// </summary>
    internal struct SmartDateResult
    {
        public SmartKind Kind;
        public DateTime? Date;
        public string Note;
        public bool Ok { get { return Date.HasValue; } }

        public static SmartDateResult Fail(string note) { return new SmartDateResult { Kind = SmartKind.Unknown, Note = note }; }
        public static SmartDateResult Make(SmartKind k, DateTime d, string note = null) { return new SmartDateResult { Kind = k, Date = d, Note = note }; }
    }

    internal static class SmartDate
    {
        /// <summary>مقدار سلول را به تاریخ تبدیل می‌کند؛ مسیر تبدیل از نوع داده انتخاب می‌شود.</summary>
        public static SmartDateResult Parse(object value, bool cellHasDateFormat, SmartDateOptions o)
        {
            // A null options object falls back to the defaults, which are day-first, Jalali
            // two-digit years and numbers read as Excel dates.
            o = o ?? new SmartDateOptions();
            if (value == null) return new SmartDateResult { Kind = SmartKind.Empty };

            if (value is DateTime)                                             // تاریخ واقعی اکسل؛ بدون حدس
                return SmartDateResult.Make(SmartKind.ExcelDate, ((DateTime)value).Date);
            // Only double takes the number path. Int, long, decimal and every other type not
            // listed here fall through to the unsupported-type failure.
            if (value is double)
                return FromNumber((double)value, cellHasDateFormat, o);
            var text = value as string;
            if (text != null)
                return FromText(text, o);
            return SmartDateResult.Fail("نوع داده پشتیبانی نمی\u200Cشود");
        }

        private static SmartDateResult FromNumber(double d, bool dateFormat, SmartDateOptions o)
        {
            // A whole number in the 8-digit yyyymmdd range or the 6-digit range is always sent to
            // Compact, whatever the cell format. If Compact fails, that failure is returned and
            // the Excel-date check below is never reached. For example, 123456 becomes
            // BuildTwoDigitYear(12, 34, 56) and fails on month 34.
            if (d == Math.Floor(d))
            {
                long whole = (long)d;
                // عدد ۸ یا ۶ رقمی مثل 14040423 بدون قالب تاریخ هم پذیرفته می‌شود
                if (whole >= 10000101 && whole <= 99991231)
                    return Compact(whole.ToString(CultureInfo.InvariantCulture), o);
                if (whole >= 100000 && whole <= 999999)
                    return Compact(whole.ToString(CultureInfo.InvariantCulture), o);
            }
            // عدد تاریخ اکسل فقط وقتی تاریخ است که سلول قالب تاریخ داشته باشد، یا کاربر صریح بخواهد
            if (d >= 1.0 && d < 2958466.0)
            {
                // Without a date format, only numbers below 100000 become Excel serial dates, and
                // only when NumbersAreExcelDates is on. A fractional part, such as a time, is
                // dropped before conversion.
                if (dateFormat || (o.NumbersAreExcelDates && d < 100000))
                    return SmartDateResult.Make(SmartKind.ExcelDate, DateTime.FromOADate(Math.Floor(d)).Date);
            }
            return SmartDateResult.Fail("عدد معمولی است، نه تاریخ");
        }

        private static SmartDateResult Compact(string digits, SmartDateOptions o)
        {
            if (digits.Length == 8)
            {
                // For 8 digits, Build gets no calendar hint, so the year decides. 14040423 reads
                // as Jalali 1404/4/23 and 20250723 as Gregorian 2025/7/23. The kind is then
                // relabelled CompactNumber, keeping any note.
                int y = int.Parse(digits.Substring(0, 4)), m = int.Parse(digits.Substring(4, 2)), d = int.Parse(digits.Substring(6, 2));
                var a = Build(y, m, d, null, o);
                if (!a.Ok) return a;
                return SmartDateResult.Make(SmartKind.CompactNumber, a.Date.Value, a.Note);
            }
            if (digits.Length == 6)
            {
                // For 6 digits, the first two are a two-digit year, and BuildTwoDigitYear settles
                // its century and calendar from the options.
                int yy = int.Parse(digits.Substring(0, 2)), m = int.Parse(digits.Substring(2, 2)), d = int.Parse(digits.Substring(4, 2));
                var a = BuildTwoDigitYear(yy, m, d, o);
                if (!a.Ok) return a;
                return SmartDateResult.Make(SmartKind.CompactNumber, a.Date.Value, a.Note);
            }
            return SmartDateResult.Fail("طول عدد مناسب تاریخ نیست");
        }

        private static SmartDateResult FromText(string raw, SmartDateOptions o)
        {
            string s = Normalize(raw);
            // Input that holds only noise words, time parts or spaces comes out of Normalize empty
            // and counts as Empty, not as a failure.
            if (s.Length == 0) return new SmartDateResult { Kind = SmartKind.Empty };

            // ۱) با نام ماه  «۲۳ تیر ۱۴۰۴»
            for (int m = 0; m < 12; m++)
            {
                // The first month alias found, in month order, decides the month. For example,
                // with "23 تیر 1404" the alias is removed, the digit runs are ["23", "1404"], and
                // that gives year 1404, month 4 and day 23.
                foreach (string name in PersianMonths[m])
                {
                    int at = IndexOfWord(s, name);
                    if (at < 0) continue;
                    var rest = Numbers(s.Remove(at, name.Length));
                    int year = -1, day = 0;
                    foreach (string n in rest)
                    {
                        // The first run of three or more digits is the year. The first run of one
                        // or two digits between 1 and 31 is the day. If no day is found, the day
                        // is 1.
                        if (n.Length >= 3 && year < 0) year = int.Parse(n);
                        else if (n.Length <= 2 && day == 0 && int.Parse(n) >= 1 && int.Parse(n) <= 31) day = int.Parse(n);
                    }
                    if (day == 0) day = 1;
                    if (year < 0)
                    {
                        // With no long year, exactly two runs whose second run has two digits are
                        // read as day and year. The year is then widened: under 50 becomes 14xx,
                        // otherwise 13xx.
                        if (rest.Count == 2 && rest[1].Length == 2) year = int.Parse(rest[1]);     // «23 تیر 04»
                        else return SmartDateResult.Fail("سال پیدا نشد");
                    }
                    if (year < 100) year += year < 50 ? 1400 : 1300;
                    if (!JalaliCalendar.IsValid(year, m + 1, day)) return SmartDateResult.Fail("تاریخ شمسی نامعتبر");
                    // The note is set when fewer than two digit runs were found, which covers the
                    // case where the month and year were given without a day.
                    return SmartDateResult.Make(SmartKind.MonthName, JalaliCalendar.ToGregorian(year, m + 1, day),
                        rest.Count < 2 ? "روز نداشت؛ اول ماه در نظر گرفته شد" : null);
                }
            }

            // ۲) با حرف لاتین: ماه میلادی استاندارد فقط.
            if (HasLatinLetter(s))
            {
                DateTime parsed;
                // Only text with ASCII letters takes this path. The year must be 1800 or later, so
                // a Jalali year written with a Latin month name is rejected.
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed) && parsed.Year >= 1800)
                    return SmartDateResult.Make(SmartKind.GregorianText, parsed.Date);
                return SmartDateResult.Fail("متن تاریخ قابل تشخیص نیست");
            }

            // ۳) فقط عدد: یک عدد فشرده یا سه بخش سال/ماه/روز
            var numbers = Numbers(s);
            // A single run of eight or six digits is treated the same as the compact number from
            // FromNumber.
            if (numbers.Count == 1 && (numbers[0].Length == 8 || numbers[0].Length == 6)) return Compact(numbers[0], o);
            if (numbers.Count != 3) return SmartDateResult.Fail("سه بخش سال/ماه/روز پیدا نشد");
            int a = int.Parse(numbers[0]), b = int.Parse(numbers[1]), c = int.Parse(numbers[2]);
            int lenA = numbers[0].Length, lenC = numbers[2].Length;

            // A four-digit first part means year, month, day in that order. Build then picks
            // Jalali or Gregorian from the year range.
            if (lenA == 4) return Tag(Build(a, b, c, null, o));                    // y-m-d
            if (lenC == 4)
            {
                // سال شمسی از 1200 تا پیش از 1600: ۲۳/۴/۱۴۰۴
                if (c >= 1200 && c < 1600) return Tag(Build(c, b, a, null, o));    // d/m/jalali
                // When the year comes last, a part above 12 must be the day. For example,
                // "25/04/2025" is 25 April and "04/25/2025" is 25 April read as month/day. Only
                // when both parts are 12 or less, as in "05/04/2025", does AmbiguousDayFirst
                // decide, and the choice is written in the note.
                if (a > 12 && b <= 12) return Tag(Build(c, b, a, false, o));       // d/m/gregorian
                if (b > 12 && a <= 12) return Tag(Build(c, a, b, false, o, "ترتیب ماه/روز تشخیص داده شد"));
                if (!o.AmbiguousDayFirst) return Tag(Build(c, a, b, false, o, "ماه/روز (مبهم)"));
                return Tag(Build(c, b, a, false, o, "روز/ماه (مبهم)"));                    // انتخاب کاربر
            }
            // سال دورقمی
            if (lenA <= 2 && lenC <= 2)
            {
                // With three short parts, the first is the year unless it is 31 or less while the
                // last is above 31. So "04/4/23" gives year 04 and, with the defaults, Jalali
                // 1404/4/23, while "23/4/99" gives year 99 and Jalali 1399/4/23.
                if (a > 31 || (c <= 31 && a <= 31)) return Tag(BuildTwoDigitYear(a, b, c, o));
                return Tag(BuildTwoDigitYear(c, b, a, o));
            }
            if (lenA == 3 || lenC == 3) return SmartDateResult.Fail("سال سه رقمی");
            return SmartDateResult.Fail("قالب ناشناخته");
        }

        /// <summary>
        /// Returns the result unchanged.
        /// </summary>
        private static SmartDateResult Tag(SmartDateResult r) { return r; }

        private static SmartDateResult Build(int y, int m, int d, bool? jalali, SmartDateOptions o, string note = null)
        {
            // When no calendar is given, years from 1200 up to but not including 1600 are Jalali.
            // BuildTwoDigitYear passes true or false so that its widened years skip this guess.
            if (jalali.HasValue ? jalali.Value : (y >= 1200 && y < 1600))
            {
                if (!JalaliCalendar.IsValid(y, m, d)) return SmartDateResult.Fail("تاریخ شمسی نامعتبر");
                return SmartDateResult.Make(SmartKind.JalaliText, JalaliCalendar.ToGregorian(y, m, d), note);
            }
            // The checks on year and month come before DateTime.DaysInMonth in the same || chain,
            // so DaysInMonth is only called with a month from 1 to 12 and a year from 1800 to
            // 2299.
            if (y < 1800 || y > 2299 || m < 1 || m > 12 || d < 1 || d > DateTime.DaysInMonth(y, m))
                return SmartDateResult.Fail("تاریخ میلادی نامعتبر");
            return SmartDateResult.Make(SmartKind.GregorianText, new DateTime(y, m, d), note);
        }

        private static SmartDateResult BuildTwoDigitYear(int yy, int m, int d, SmartDateOptions o)
        {
            // Years 00 to 49 go to the later century and 50 to 99 to the earlier one. For example,
            // 03 becomes Jalali 1403 or Gregorian 2003, and 75 becomes Jalali 1375 or Gregorian
            // 1975.
            return o.TwoDigitYearIsJalali
                ? Build((yy < 50 ? 1400 : 1300) + yy, m, d, true, o, "سال دورقمی")    // شمسی 00تا49=14xx, 50تا99=13xx
                : Build((yy < 50 ? 2000 : 1900) + yy, m, d, false, o, "سال دورقمی");  // میلادی 00تا49=20xx, 50تا99=19xx
        }

        /// <summary>ارقام فارسی/عربی ← لاتین، ي/ك عربی فارسی می‌شوند، کاراکترهای نامرئی حذف؛ سپس بخش زمان و کلمه‌های اضافه کنار می‌روند و فاصله‌ها فشرده می‌شوند.</summary>
        public static string Normalize(string raw)
        {
            var b = new StringBuilder(raw.Length);
            foreach (char ch in raw)
            {
                char c = ch;
                // Persian and Arabic-Indic digits become ASCII here, so Numbers and the later
                // parsing only need to look for '0' to '9'.
                if (c >= '۰' && c <= '۹') c = (char)('0' + (c - '۰'));
                else if (c >= '٠' && c <= '٩') c = (char)('0' + (c - '٠'));
                else if (c == 'ي' || c == 'ى') c = 'ی';
                else if (c == 'ك') c = 'ک';
                else if (c == '\u200C') c = ' ';                          // نیم‌فاصله → فاصله معمولی
                else if (c == '\u200E' || c == '\u200F' || c >= '\u202A' && c <= '\u202E') continue;   // جهت متن پنهان
                else if (c == 'ـ') continue;                                       // کشیدگی
                else if (c == '\uFEFF') continue;                                  // نشانهٔ ترتیب بایت
                b.Append(c);
            }
            // Tokens are split on space, tab and no-break space. A token with a colon is treated
            // as a time and dropped. Commas, Arabic commas and hyphens are trimmed only from the
            // ends of a token, so in "1404-04-23" the inner hyphens stay for Numbers to split on.
            var parts = b.ToString().Split(new[] { ' ', '\t', '\u00A0' }, StringSplitOptions.RemoveEmptyEntries);
            var kept = new List<string>();
            foreach (string p in parts)
            {
                if (p.IndexOf(':') >= 0) continue;                  // بخش زمان دور ریخته می‌شود
                string t = p.Trim(',', '،', '-');
                bool noise = false;
                foreach (string n in Noise) if (t == n) { noise = true; break; }
                if (!noise && t.Length > 0) kept.Add(t);
            }
            return string.Join(" ", kept).Trim();
        }

        private static int IndexOfWord(string s, string word)
        {
            // Every match is checked, not just the first one. A match counts only when there is no
            // letter directly before or after it, so a short month name is not found inside a
            // longer word. A match followed directly by "ماه" also counts.
            for (int at = s.IndexOf(word, StringComparison.Ordinal); at >= 0; at = s.IndexOf(word, at + 1, StringComparison.Ordinal))
            {
                bool left = at == 0 || !char.IsLetter(s[at - 1]);
                int after = at + word.Length;
                bool right = after == s.Length || !char.IsLetter(s[after]) || s.Substring(after).StartsWith("ماه");
                if (left && right) return at;
            }
            return -1;
        }

        private static List<string> Numbers(string s)
        {
            var list = new List<string>(); var cur = new StringBuilder();
            foreach (char c in s)
            {
                // Each unbroken run of ASCII digits becomes one entry, in the order it appears.
                // Any other character ends a run.
                if (c >= '0' && c <= '9') cur.Append(c);
                else { if (cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); } }
            }
            if (cur.Length > 0) list.Add(cur.ToString());
            return list;
        }

        /// <summary>
        /// Index m holds the spellings accepted for month m + 1. Every alias of a month maps to
        /// that same month number.
        /// </summary>
        private static readonly string[][] PersianMonths = new[] {
            new[]{"فروردین"}, new[]{"اردیبهشت","اردی بهشت"}, new[]{"خرداد"}, new[]{"تیر"}, new[]{"مرداد","امرداد"},
            new[]{"شهریور"}, new[]{"مهر"}, new[]{"آبان","ابان"}, new[]{"آذر","اذر"}, new[]{"دی"}, new[]{"بهمن"}, new[]{"اسفند"} };

        /// <summary>
        /// Each of these is compared with a whole token after splitting and trimming. Only an exact
        /// match is dropped.
        /// </summary>
        private static readonly string[] Noise = { "شنبه", "یکشنبه", "دوشنبه", "سه\u200Cشنبه", "سه شنبه", "سهشنبه",
            "چهارشنبه", "پنجشنبه", "پنج\u200Cشنبه", "پنج شنبه", "جمعه", "روز", "ماه", "سال", "مورخ", "تاریخ", "ه.ش", "هـ.ش", "ه ش" };

        /// <summary>
        /// Only ASCII letters count here, so Persian text never takes the Latin-date path.
        /// </summary>
        private static bool HasLatinLetter(string s)
        {
            foreach (char c in s)
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) return true;
            return false;
        }

        /// <summary>مقدار خروجی برای سلول: متن شمسی/میلادی، یا عدد تاریخ اکسل برای تاریخ واقعی.</summary>
        public static object Output(DateTime d, SmartOutput output)
        {
            // Both text outputs go through DateInput.FormatSlash. Every other output choice
            // returns the OLE Automation serial number as a double.
            switch (output)
            {
                case SmartOutput.JalaliText:    { JDate j = JalaliCalendar.FromGregorian(d); return DateInput.FormatSlash(j.Year, j.Month, j.Day, true); }
                case SmartOutput.GregorianText: return DateInput.FormatSlash(d.Year, d.Month, d.Day, true);
                default:                        return d.ToOADate();
            }
        }

        /// <summary>پیش‌نمایش خروجی؛ برای تاریخ واقعی برچسب «تاریخ واقعی» می‌گیرد.</summary>
        public static string OutputPreview(DateTime d, SmartOutput output)
        {
            // The two real-date choices show the slash text with a label. Every other choice uses
            // what Output returns.
            JDate j = JalaliCalendar.FromGregorian(d);
            switch (output)
            {
                case SmartOutput.JalaliDate:    return DateInput.FormatSlash(j.Year, j.Month, j.Day, true) + "  (تاریخ واقعی)";
                case SmartOutput.GregorianDate: return DateInput.FormatSlash(d.Year, d.Month, d.Day, true) + "  (تاریخ واقعی)";
                default:                        return (string)Output(d, output);
            }
        }

        /// <summary>
        /// Lists the display label shown for each SmartKind.
        /// </summary>
        public static readonly Dictionary<SmartKind, string> KindNames = new Dictionary<SmartKind, string>
        {
            { SmartKind.Empty, "خالی" }, { SmartKind.JalaliText, "متن شمسی" }, { SmartKind.GregorianText, "متن میلادی" },
            { SmartKind.CompactNumber, "عدد ۸ یا ۶ رقمی" }, { SmartKind.ExcelDate, "تاریخ واقعی اکسل" }, { SmartKind.MonthName, "با نام ماه" },
            { SmartKind.Unknown, "ناشناخته" }
        };
    }
}
