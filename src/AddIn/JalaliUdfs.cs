/*
 * Exposes Persian-calendar date functions as Excel worksheet functions, each a thin wrapper over
 * JalaliFunctions. Every wrapper first tests LicenseManager.IsPro and returns a message string
 * when it is false. Single-argument functions pass their input and a per-value function to
 * Util.Map. Multi-argument ones hand all their arguments to Util.Lift, whose lambda receives them
 * as an array v in declaration order. Numeric arguments are converted with Util.Int, while date
 * inputs pass through unconverted for JalaliFunctions to read.
 */
using ExcelDna.Integration;
using TaldaLor.AddIn.Licensing;
using TaldaLor.Core;

namespace TaldaLor.AddIn;

/// <summary>
/// تمام توابع تاریخ شمسی. قرارداد آرگومان mode:
/// • «۱» = سال چهاررقمی (۱۴۰۳/۰۵/۱۲)
/// • خالی یا «۰» = سال دورقمی (۰۳/۰۵/۱۲)
/// • نبودن آرگومان آخر = دورقمی
/// </summary>
public static class JalaliUdfs
{
    /// <summary>
    /// Shared category, so these functions are grouped in the function wizard.
    /// </summary>
    private const string Cat = "TaldaLor - تاریخ شمسی";
    /// <summary>
    /// Returned as the cell value when the licence check fails.
    /// </summary>
    private const string ProNeeded = "نیاز به لایسنس TaldaLor";
    /// <summary>
    /// Help text reused by every mode argument, so the year-width rule reads the same wherever it
    /// is shown.
    /// </summary>
    private const string ModeHelp = "1 = سال چهاررقمی (1403/05/12) — خالی یا 0 = دورقمی (03/05/12)";
    /// <summary>
    /// Help text for every date argument, listing the three input forms passed on to
    /// JalaliFunctions.
    /// </summary>
    private const string JHelp = "تاریخ شمسی (متن، 14030512 یا تاریخ واقعی اکسل)";

    // ---- حسابداری تاریخ ----

    [ExcelFunction(Name = "J_ADDMONTH", Category = Cat, IsThreadSafe = true,
        Description = "اضافه یا کم کردن ماه شمسی؛ روز آخر ماه رعایت می‌شود (31 شهریور + 1 ماه = 30 مهر)")]
    public static object J_ADDMONTH(
        [ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate,
        [ExcelArgument(Name = "Months", Description = "تعداد ماه (منفی = عقب)")] object months,
        [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        // The lambda receives v[0]=jdate, v[1]=months and v[2]=mode. Both numbers go through
        // Util.Int with 0 as the fallback, so a mode that falls back lands on 0, the two-digit
        // form. The true flag is passed by all four date-arithmetic wrappers, unlike J_DATE and
        // J_DATEDIF.
        return Util.Lift(v =>
        {
            return JalaliFunctions.J_ADDMONTH(v[0], Util.Int(v[1], 0), Util.Int(v[2], 0));
        }, true, jdate, months, mode);
    }

    [ExcelFunction(Name = "J_ADDYEAR", Category = Cat, IsThreadSafe = true,
        Description = "اضافه یا کم کردن سال شمسی (30 اسفند سال کبیسه → 29 اسفند)")]
    public static object J_ADDYEAR(
        [ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate,
        [ExcelArgument(Name = "Years", Description = "تعداد سال")] object years,
        [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        // Same argument layout as J_ADDMONTH; moving a leap-year 30 Esfand to 29 is done inside
        // JalaliFunctions.J_ADDYEAR.
        return Util.Lift(v =>
        {
            return JalaliFunctions.J_ADDYEAR(v[0], Util.Int(v[1], 0), Util.Int(v[2], 0));
        }, true, jdate, years, mode);
    }

    [ExcelFunction(Name = "J_EOMONTH", Category = Cat, IsThreadSafe = true,
        Description = "معادل EOMONTH: آخرین روز ماه شمسی")]
    public static object J_EOMONTH(
        [ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate,
        [ExcelArgument(Name = "Months", Description = "0 = همین ماه، 1 = ماه بعد، -1 = ماه قبل")] object months,
        [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        // Months shifts the month before its last day is taken: 0 means the current month and -1
        // the previous one.
        return Util.Lift(v =>
        {
            return JalaliFunctions.J_EOMONTH(v[0], Util.Int(v[1], 0), Util.Int(v[2], 0));
        }, true, jdate, months, mode);
    }

    [ExcelFunction(Name = "J_BOMONTH", Category = Cat, IsThreadSafe = true,
        Description = "اولین روز ماه شمسی")]
    public static object J_BOMONTH(
        [ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate,
        [ExcelArgument(Name = "Months", Description = "0 = همین ماه")] object months,
        [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        // Mirrors J_EOMONTH but returns the first day of the shifted month.
        return Util.Lift(v =>
        {
            return JalaliFunctions.J_BOMONTH(v[0], Util.Int(v[1], 0), Util.Int(v[2], 0));
        }, true, jdate, months, mode);
    }

    // ---- استخراج بخش تاریخ ----

    [ExcelFunction(Name = "J_YEAR", Category = Cat, IsThreadSafe = true,
        Description = "معادل YEAR: سال شمسی")]
    public static object J_YEAR([ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate)
    { if (!LicenseManager.IsPro) return ProNeeded; return Util.Map(jdate, x => JalaliFunctions.J_YEAR(x)); }

    /// <summary>
    /// Part extractors like this one go through Util.Map and take no mode, since they return a
    /// number rather than a formatted date.
    /// </summary>
    [ExcelFunction(Name = "J_MONTH", Category = Cat, IsThreadSafe = true,
        Description = "معادل MONTH: ماه شمسی (1 تا 12)")]
    public static object J_MONTH([ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate)
    { if (!LicenseManager.IsPro) return ProNeeded; return Util.Map(jdate, x => JalaliFunctions.J_MONTH(x)); }

    [ExcelFunction(Name = "J_DAY", Category = Cat, IsThreadSafe = true,
        Description = "معادل DAY: روز ماه شمسی")]
    public static object J_DAY([ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate)
    { if (!LicenseManager.IsPro) return ProNeeded; return Util.Map(jdate, x => JalaliFunctions.J_DAY(x)); }

    [ExcelFunction(Name = "J_QUARTER", Category = Cat, IsThreadSafe = true,
        Description = "فصل (1 تا 4)")]
    public static object J_QUARTER([ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate)
    { if (!LicenseManager.IsPro) return ProNeeded; return Util.Map(jdate, x => JalaliFunctions.J_QUARTER(x)); }

    /// <summary>
    /// Accepts either a full date or a bare month number from 1 to 12; JalaliFunctions.J_MONTHNAME
    /// tells the two apart.
    /// </summary>
    [ExcelFunction(Name = "J_MONTHNAME", Category = Cat, IsThreadSafe = true,
        Description = "نام ماه شمسی از روی تاریخ یا شماره ماه")]
    public static object J_MONTHNAME(
        [ExcelArgument(Name = "JdateOrMonth", Description = "تاریخ شمسی یا عدد 1 تا 12")] object v)
    { if (!LicenseManager.IsPro) return ProNeeded; return Util.Map(v, x => JalaliFunctions.J_MONTHNAME(x)); }

    /// <summary>
    /// year, month and day carry no ExcelArgument, so Excel-DNA shows their parameter names as the
    /// argument names.
    /// </summary>
    [ExcelFunction(Name = "J_DATE", Category = Cat, IsThreadSafe = true,
        Description = "معادل DATE: ساخت تاریخ شمسی از سال، ماه و روز (ماه ۱۳ یعنی فروردین سال بعد، روز ۰ یعنی آخر ماه قبل)")]
    public static object J_DATE(object year, object month, object day,
        [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        // All four arguments become integers through Util.Int with fallback 0. Out-of-range parts
        // roll over inside JalaliFunctions.J_DATE, so month 13 of 1403 becomes Farvardin 1404.
        return Util.Lift(v => JalaliFunctions.J_DATE(Util.Int(v[0], 0), Util.Int(v[1], 0),
            Util.Int(v[2], 0), Util.Int(v[3], 0)), false, year, month, day, mode);
    }

    // ---- تقویم و اعتبار ----

    [ExcelFunction(Name = "J_TODATE", Category = Cat, IsThreadSafe = true,
        Description = "تبدیل شمسی به تاریخ واقعی اکسل (مثل J_DATEVALUE) (برای مرتب‌سازی، فیلتر و PivotTable). سلول را با قالب تاریخ نمایش دهید.")]
    public static object J_TODATE([ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate)
    { if (!LicenseManager.IsPro) return ProNeeded; return Util.Map(jdate, x => JalaliFunctions.J_TODATE(x)); }

    /// <summary>
    /// yearOrDate has no ExcelArgument, so its parameter name is shown. JalaliFunctions.J_ISLEAP
    /// decides whether the value is a year or a date.
    /// </summary>
    [ExcelFunction(Name = "J_ISLEAP", Category = Cat, IsThreadSafe = true,
        Description = "آیا سال شمسی کبیسه است؟ (ورودی: سال یا تاریخ)")]
    public static object J_ISLEAP(object yearOrDate)
    { if (!LicenseManager.IsPro) return ProNeeded; return Util.Map(yearOrDate, x => JalaliFunctions.J_ISLEAP(x)); }

    [ExcelFunction(Name = "J_DAYSINMONTH", Category = Cat, IsThreadSafe = true,
        Description = "تعداد روزهای ماه شمسی")]
    public static object J_DAYSINMONTH([ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate)
    { if (!LicenseManager.IsPro) return ProNeeded; return Util.Map(jdate, x => JalaliFunctions.J_DAYSINMONTH(x)); }

    /// <summary>
    /// Checks that the day exists in that month and year, so 1404/12/30 fails because 1404 has no
    /// 30 Esfand.
    /// </summary>
    [ExcelFunction(Name = "J_ISVALID", Category = Cat, IsThreadSafe = true,
        Description = "آیا این تاریخ شمسی معتبر است؟ (مثلاً 1404/12/30 نامعتبر است)")]
    public static object J_ISVALID([ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate)
    { if (!LicenseManager.IsPro) return ProNeeded; return Util.Map(jdate, x => JalaliFunctions.J_ISVALID(x)); }

    [ExcelFunction(Name = "J_DATEDIF", Category = Cat, IsThreadSafe = true,
        Description = "معادل DATEDIF: فاصلهٔ دو تاریخ شمسی: \"Y\" سال، \"M\" ماه، \"D\" روز، \"YM\"، \"MD\"، \"YD\"، \"YMD\" = «۲ سال و ۳ ماه و ۵ روز» (سن، سابقه کار)")]
    public static object J_DATEDIF(
        [ExcelArgument(Name = "Start", Description = "تاریخ شروع")] object start,
        [ExcelArgument(Name = "End", Description = "تاریخ پایان")] object end,
        [ExcelArgument(Name = "Unit", Description = "Y، M، D، YM، MD، YD یا YMD")] object unit)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        // When Util.Str returns null for the unit, ?? substitutes "D", so the difference is
        // counted in days. Both dates pass through unconverted.
        return Util.Lift(v => JalaliFunctions.J_DATEDIF(v[0], v[1], Util.Str(v[2]) ?? "D"),
            false, start, end, unit);
    }
}
