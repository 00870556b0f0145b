/*
 * Exposes Iran's official holidays to Excel as worksheet functions: a holiday test, a holiday
 * name, working-day counts, due dates and a holiday list, plus a loan schedule with Persian dates.
 * Every function first checks the Pro licence and returns a text message instead of a result when
 * it is missing. Inputs pass through Clean, so an Excel error in any argument becomes an
 * ArgumentException. Each date is parsed as Persian, converted to Gregorian for the IranHolidays
 * calculations, and converted back to Persian only for output.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using TaldaLor.AddIn.Licensing;
using TaldaLor.Core;

namespace TaldaLor.AddIn
{
    /// <summary>
    /// تعطیلات رسمی ایران در اکسل: تعطیل بودن یک روز، نام تعطیل، روزهای کاری بدون تعطیلات رسمی
    /// و سررسید بعد از n روز کاری با رد کردن تعطیلات — همگی روی تقویم تعطیلات ایران (IranHolidays)،
    /// به‌همراه جدول اقساط وام با تاریخ شمسی.
    /// </summary>
    public static class HolidayUdfs
    {
        /// <summary>
        /// Category names and argument help texts shared by the ExcelFunction and ExcelArgument
        /// attributes below; the holiday functions and J_LOAN use different categories.
        /// </summary>
        const string CatHol = "TaldaLor - تعطیلات و روز کاری";
        const string CatLoan = "TaldaLor - وام و اقساط";
        const string DateHelp = "تاریخ شمسی (متن، 14030512 یا تاریخ واقعی اکسل)";
        const string ModeHelp = "1 = سال چهاررقمی (1403/05/12) — خالی یا 0 = دورقمی";
        const string WeekendHelp = "مثل NETWORKDAYS.INTL: خالی = جمعه، 6 = پنجشنبه و جمعه، یا متن ۷ رقمی از دوشنبه";
        const string ExtraHelp = "تعطیلات اضافه (اختیاری)، مثلاً تعطیلی‌های خاص شرکت";

        /// <summary>
        /// An error value such as #N/A in an argument throws here instead of passing through as
        /// data, so the callers' catch blocks or Util.Safe wrappers handle it.
        /// </summary>
        static object Clean(object o)
        { if (o is ExcelError) throw new ArgumentException(); return Util.Val(o); }

        /// <summary>
        /// Builds the set of extra holiday dates from an optional argument that may be a single
        /// value or a 2D range.
        /// </summary>
        static HashSet<DateTime> Extra(object holidays)
        {
            holidays = Util.Val(holidays);
            if (holidays is object[,] a)
            {
                // Each cell of a range is copied through Clean into a new array, so one error cell
                // aborts the whole call rather than being skipped by
                // JalaliExcelFunctions.Holidays.
                var clean = new object[a.GetLength(0), a.GetLength(1)];
                for (int i = 0; i < a.GetLength(0); i++)
                    for (int j = 0; j < a.GetLength(1); j++) clean[i, j] = Clean(a[i, j]);
                holidays = clean;
            }
            return JalaliExcelFunctions.Holidays(holidays);
        }

        /// <summary>
        /// Parses a Persian date argument and returns its Gregorian equivalent for the IranHolidays
        /// methods; an error or unparsable input throws.
        /// </summary>
        static DateTime Gregorian(object d) => DateInput.ParseJalali(Clean(d)).ToGregorian();

        /// <summary>J_ISHOLIDAY(date, [include_friday]): آیا این روز تعطیل رسمی است؟</summary>
        [ExcelFunction(Name = "J_ISHOLIDAY", Category = CatHol, IsThreadSafe = true,
            Description = "آیا این روز تعطیل رسمی ایران است؟ (با آرگومان دوم TRUE، جمعه هم تعطیل حساب می‌شود)")]
        public static object J_ISHOLIDAY(
            [ExcelArgument(Name = "date", Description = DateHelp)] object date,
            [ExcelArgument(Name = "include_friday", Description = "TRUE = جمعه هم تعطیل است")] object friday)
        {
            // Every function begins with this same licence guard, and the message goes into the
            // cell as plain text.
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            return Util.Lift(v =>
            {
                bool fri;
                // A boolean is taken as given and a number counts as true when it is non-zero; any
                // other value, such as empty or text, leaves Friday as a normal day.
                if (v[1] is bool b) fri = b;
                else fri = v[1] is double d && d != 0;
                var g = DateInput.ParseJalali(v[0]).ToGregorian();
                // Official holidays always count; Friday counts only when the second argument
                // switched it on.
                return IranHolidays.IsHoliday(g) || (fri && g.DayOfWeek == DayOfWeek.Friday);
            }, blankIfFirstEmpty: true, args: new[] { date, friday });
        }

        /// <summary>J_HOLIDAYNAME(date): نام تعطیل رسمی این روز (اگر تعطیل نباشد متن خالی)</summary>
        [ExcelFunction(Name = "J_HOLIDAYNAME", Category = CatHol, IsThreadSafe = true,
            Description = "نام تعطیل رسمی این روز (اگر تعطیل نباشد متن خالی)")]
        public static object J_HOLIDAYNAME(
            [ExcelArgument(Name = "date", Description = DateHelp)] object date)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            // A day that is not a holiday gives a null entry, which becomes an empty string here.
            return Util.Map(date, x => IranHolidays.Get(DateInput.ParseJalali(x).ToGregorian())?.Name ?? "");
        }

        /// <summary>J_NETWORKDAYS.IR(start, end, [weekend], [holidays]): روزهای کاری بدون تعطیلات رسمی و تعطیل هفتگی.</summary>
        [ExcelFunction(Name = "J_NETWORKDAYS.IR", Category = CatHol, IsThreadSafe = true,
            Description = "تعداد روزهای کاری بین دو تاریخ با کسر تعطیلات رسمی ایران و تعطیل هفتگی (پیش‌فرض جمعه)")]
        public static object J_NETWORKDAYS_IR(
            [ExcelArgument(Name = "start_date", Description = "تاریخ شروع")] object start,
            [ExcelArgument(Name = "end_date", Description = "تاریخ پایان")] object end,
            [ExcelArgument(Name = "weekend", Description = WeekendHelp)] object weekend,
            [ExcelArgument(Name = "holidays", Description = ExtraHelp)] object holidays)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            bool[] mask;
            HashSet<DateTime> hol;
            // The weekend mask and the extra holidays are built once for the whole call, before
            // any per-cell work. A bad weekend code or an error in the holiday range returns
            // #VALUE! for the entire formula.
            try { mask = JalaliExcelFunctions.WeekendMask(Clean(weekend)); hol = Extra(holidays); }
            catch { return ExcelError.ExcelErrorValue; }
            // Only start and end are lifted; mask and hol are captured from outside. The count is
            // returned as a double because Excel numbers are doubles.
            return Util.Lift(v => (double)IranHolidays.NetworkDays(Gregorian(v[0]), Gregorian(v[1]), mask, hol),
                blankIfFirstEmpty: false, args: new[] { start, end });
        }

        /// <summary>J_WORKDAY.IR(start, days, [weekend], [holidays], [mode]): سررسید با رد کردن تعطیلات رسمی و تعطیل هفتگی.</summary>
        [ExcelFunction(Name = "J_WORKDAY.IR", Category = CatHol, IsThreadSafe = true,
            Description = "تاریخ شمسی بعد از n روز کاری، با رد کردن تعطیلات رسمی ایران و تعطیل هفتگی (سررسید، مهلت قانونی)")]
        public static object J_WORKDAY_IR(
            [ExcelArgument(Name = "start_date", Description = DateHelp)] object start,
            [ExcelArgument(Name = "days", Description = "تعداد روز کاری (منفی = قبل)")] object days,
            [ExcelArgument(Name = "weekend", Description = WeekendHelp)] object weekend,
            [ExcelArgument(Name = "holidays", Description = ExtraHelp)] object holidays,
            [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            bool[] mask;
            HashSet<DateTime> hol;
            try { mask = JalaliExcelFunctions.WeekendMask(Clean(weekend)); hol = Extra(holidays); }
            catch { return ExcelError.ExcelErrorValue; }
            return Util.Lift(v =>
            {
                // Steps the working days on the Gregorian calendar with the same mask and holiday
                // set, then converts the resulting day back to Persian.
                var r = JalaliCalendar.FromGregorian(IranHolidays.WorkDay(Gregorian(v[0]), Util.Int(v[1]), mask, hol));
                // A mode of exactly 1 gives a four-digit year; any other value gives the two-digit
                // form described in ModeHelp.
                return DateInput.FormatSlash(r.Year, r.Month, r.Day, Util.Int(v[2]) == 1);
            }, blankIfFirstEmpty: false, args: new[] { start, days, mode });
        }

        /// <summary>J_HOLIDAYS(year_or_start, [end_date]): فهرست تعطیلات رسمی یک سال (یا بازهٔ شمسی دلخواه) — جدول.</summary>
        [ExcelFunction(Name = "J_HOLIDAYS", Category = CatHol, IsThreadSafe = true,
            Description = "فهرست تعطیلات رسمی یک سال (یا بین دو تاریخ) به‌صورت جدول: تاریخ، روز هفته، مناسبت")]
        public static object J_HOLIDAYS(
            [ExcelArgument(Name = "year_or_start", Description = "سال (مثل 1405) یا تاریخ شروع")] object a,
            [ExcelArgument(Name = "end_date", Description = "تاریخ پایان (اختیاری)")] object b)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            return Util.Safe(() =>
            {
                object x = Clean(a), y = Clean(b);
                DateTime s, e;
                // A whole number from 1000 to 3000 with no end date is read as a year. For
                // example, 1405 covers 1405/01/01 through the last day of Esfand, which has 29 or
                // 30 days according to DaysInMonth. Anything else is read as a start date.
                if (x is double dy && dy >= 1000 && dy <= 3000 && dy == Math.Floor(dy) && y == null)
                {
                    s = JalaliCalendar.ToGregorian((int)dy, 1, 1);
                    e = JalaliCalendar.ToGregorian((int)dy, 12, JalaliCalendar.DaysInMonth((int)dy, 12));
                }
                else
                {
                    s = Gregorian(x);
                    // With no end date the range is the start day alone, so the result lists at
                    // most that one day's holidays.
                    e = y == null ? s : Gregorian(y);
                }
                var list = IranHolidays.Between(s, e);
                // Row 0 holds the headers, so the array has one more row than there are holidays;
                // an empty range returns only the header row.
                var outArr = new object[list.Count + 1, 3];
                outArr[0, 0] = "تاریخ"; outArr[0, 1] = "روز"; outArr[0, 2] = "مناسبت";
                for (int i = 0; i < list.Count; i++)
                {
                    var jd = JalaliCalendar.FromGregorian(list[i].Date);
                    outArr[i + 1, 0] = DateInput.FormatSlash(jd.Year, jd.Month, jd.Day, true);
                    outArr[i + 1, 1] = JalaliCalendar.WeekdayNames[JalaliCalendar.PersianWeekday(list[i].Date)];
                    // Holidays flagged as Predicted get a suffix so that estimated dates stand
                    // apart from fixed ones.
                    outArr[i + 1, 2] = list[i].Name + (list[i].Predicted ? " (پیش‌بینی)" : "");
                }
                return outArr;
            });
        }

        /// <summary>J_LOAN(amount,rate,months,first,[method],[roundTo],[headers]) — جدول اقساط زنده با تاریخ شمسی.</summary>
        [ExcelFunction(Name = "J_LOAN", Category = CatLoan, IsThreadSafe = true,
            Description = "جدول اقساط وام با تاریخ شمسی (زنده؛ با تغییر ورودی‌ها به‌روز می‌شود): قسط، تاریخ، مبلغ قسط، اصل، سود، مانده")]
        public static object J_LOAN(
            [ExcelArgument(Name = "amount", Description = "مبلغ اصل وام")] object amount,
            [ExcelArgument(Name = "annual_rate", Description = "نرخ سود سالانه به درصد (مثلاً 23)")] object rate,
            [ExcelArgument(Name = "months", Description = "تعداد اقساط (ماه)")] object months,
            [ExcelArgument(Name = "first_date", Description = "تاریخ اولین قسط (شمسی)")] object first,
            [ExcelArgument(Name = "method", Description = "0 = اقساط مساوی بانکی، 1 = اصل مساوی (قسط کاهشی)، 2 = سود ساده، 3 = بدون سود")] object method,
            [ExcelArgument(Name = "round_to", Description = "گرد کردن قسط (مثلاً 1000)؛ خالی = بدون گرد کردن")] object roundTo,
            [ExcelArgument(Name = "headers", Description = "FALSE = بدون ردیف عنوان")] object headers)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            return Util.Safe(() =>
            {
                // The principal is required, and an empty or non-numeric amount throws. The rate
                // and round_to may be empty, in which case they fall back to 0.
                var prin = Reconciler.Amount(Clean(amount)) ?? throw new ArgumentException();
                var r = Reconciler.Amount(Clean(rate) ?? 0d) ?? 0;
                // A rate strictly between 0 and 1 is taken as a percentage-formatted cell and
                // scaled, so 0.23 becomes 23. A rate of exactly 1 stays 1 percent.
                if (r > 0 && r < 1) r *= 100; // نرخ به فرمت درصد
                int n = Util.Int(months);
                var fd = DateInput.ParseJalali(Clean(first));
                // The method is clamped to the four LoanMethod values, so 7 becomes 3 and -2
                // becomes 0.
                var m = (LoanMethod)Math.Max(0, Math.Min(3, Util.Int(method)));
                var round = Reconciler.Amount(Clean(roundTo) ?? 0d) ?? 0;
                // Only a boolean FALSE removes the header row; an empty argument, a number or text
                // keeps it.
                bool hdr = !(Util.Val(headers) is bool hb) || hb;
                var sched = Loan.Schedule(prin, r, n, fd, m, round);
                // The offset shifts every schedule row down by one when the header row is present.
                int off = hdr ? 1 : 0;
                var outArr = new object[sched.Rows.Count + off, 6];
                if (hdr)
                {
                    outArr[0, 0] = "قسط"; outArr[0, 1] = "تاریخ"; outArr[0, 2] = "مبلغ قسط";
                    outArr[0, 3] = "اصل"; outArr[0, 4] = "سود"; outArr[0, 5] = "مانده";
                }
                for (int i = 0; i < sched.Rows.Count; i++)
                {
                    var row = sched.Rows[i];
                    outArr[i + off, 0] = (double)row.No;
                    // The installment date is written as the text from row.Date.ToString(), while
                    // the other five columns are written as numbers.
                    outArr[i + off, 1] = row.Date.ToString();
                    outArr[i + off, 2] = (double)row.Payment;
                    outArr[i + off, 3] = (double)row.Principal;
                    outArr[i + off, 4] = (double)row.Interest;
                    outArr[i + off, 5] = (double)row.Balance;
                }
                return outArr;
            });
        }
    }
}
