/*
 * Exposes Persian-calendar versions of Excel's date functions as worksheet functions through
 * Excel-DNA. Every function first checks LicenseManager.IsPro and returns a text message when it
 * is false. Otherwise it hands its arguments to Util.Map, Util.Lift or Util.Safe, which call
 * JalaliExcelFunctions or JalaliFunctions for the calendar work. The working-day functions build a
 * weekend mask and a holiday set once per call, before start and end reach Util.Lift. Clean and
 * CleanRange turn any Excel error in those inputs into #VALUE!. Bool and Util.Int convert flag and
 * number arguments before they reach the core.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using TaldaLor.AddIn.Licensing;
using TaldaLor.Core;

namespace TaldaLor.AddIn
{
    // تابع‌های اکسل شمسی.
    public static class ExcelTwinUdfs
    {
        /// <summary>
        /// Argument help texts shared by several functions, so the Function Arguments dialog shows
        /// identical wording wherever the same kind of input appears. This one explains that 1
        /// gives a four-digit year and blank or 0 gives a two-digit one.
        /// </summary>
        const string ModeHelp = "1 = سال چهاررقمی (1403/05/12) — خالی یا 0 = دورقمی";
        const string DateHelp = "تاریخ شمسی (متن، 14030512 یا تاریخ واقعی اکسل)";
        const string HolHelp = "محدودهٔ تاریخ‌های تعطیل (شمسی یا تاریخ واقعی) — اختیاری";
        const string WeekendHelp = "مثل NETWORKDAYS.INTL: عدد 1 تا 7 یا 11 تا 17، یا متن ۷ رقمی از دوشنبه" +
                                   " (\"0000100\" = جمعه). خالی = جمعه";

        // خطای اکسل → استثنا
        static object Clean(object o)
        {
            // The exception is the point: the try blocks in the working-day functions catch it and
            // return #VALUE!, so an error cell never reaches the mask or holiday parsing as an
            // ordinary value.
            if (o is ExcelError) throw new ArgumentException("error in input");
            return Util.Val(o);
        }

        // ورودی آرایه‌ای (محدودهٔ سلول‌ها): هر خانهٔ خطا به استثنا تبدیل می‌شود.
        static object CleanRange(object o)
        {
            // A multi-cell range arrives as a 2D array and is copied into a new array of the same
            // shape, rather than being changed in place.
            if (o is object[,] a)
            {
                var r = new object[a.GetLength(0), a.GetLength(1)];
                for (int i = 0; i < a.GetLength(0); i++)
                    for (int j = 0; j < a.GetLength(1); j++)
                        r[i, j] = Clean(a[i, j]);
                return r;
            }
            // A single cell or scalar value is cleaned directly and returned unwrapped, so
            // Holidays may receive either a scalar or an array.
            return Clean(o);
        }

        /// <summary>
        /// Reads a flag argument loosely. For example, true, 2.5, "1" and " true " are all true,
        /// while "yes", 0 and null are false.
        /// </summary>
        static bool Bool(object o)
        {
            o = Util.Val(o);
            // Any type not listed, including whatever Util.Val leaves for an omitted argument,
            // falls to the last arm and counts as false. That is why a blank method or
            // persian_digits means the default.
            return o switch
            {
                null => false,
                bool b => b,
                double d => d != 0,
                string s => s.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Trim() == "1",
                _ => false
            };
        }

        /// <summary>
        /// IsVolatile makes Excel recalculate this on every recalculation, as it does for NOW, so
        /// the displayed time stays current.
        /// </summary>
        [ExcelFunction(Name = "J_NOW", Category = Util.CatJalali, IsVolatile = true,
                       IsThreadSafe = true,
                       Description = "معادل NOW: تاریخ و ساعت شمسی الان، مثل 1405/09/20 17:57")]
        public static object J_NOW([ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
        {
            // The license refusal is returned as a plain string, not an Excel error value, so the
            // cell shows the message text and ISERROR does not catch it.
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            // The current time is read here and passed in, so the core conversion receives the
            // clock as an argument.
            return Util.Safe(() => JalaliExcelFunctions.J_NOW(Util.Int(mode), DateTime.Now));
        }

        [ExcelFunction(Name = "J_DATEVALUE", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل DATEVALUE: متن تاریخ شمسی را به تاریخ واقعی اکسل (عدد سریال) تبدیل می‌کند")]
        public static object J_DATEVALUE([ExcelArgument(Name = "date_text", Description = DateHelp)] object dateText)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            // Util.Map applies the conversion to dateText and returns whatever Map produces.
            return Util.Map(dateText, x => JalaliExcelFunctions.J_DATEVALUE(x));
        }

        [ExcelFunction(Name = "J_DAYS", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل DAYS: تعداد روز بین دو تاریخ شمسی (ترتیب مثل اکسل: اول تاریخ پایان)")]
        public static object J_DAYS(
            [ExcelArgument(Name = "end_date", Description = "تاریخ پایان")] object endDate,
            [ExcelArgument(Name = "start_date", Description = "تاریخ شروع")] object startDate)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            // Argument order follows Excel's DAYS, end first. v[0] is end and v[1] is start,
            // passed in that same order, so swapping them here would flip the sign of every
            // result.
            return Util.Lift(v => JalaliExcelFunctions.J_DAYS(v[0], v[1]), false, endDate, startDate);
        }

        // = J_DAYS360("1405/09/20","1405/10/03",0)              → 13 روز
        [ExcelFunction(Name = "J_DAYS360", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل DAYS360: تعداد روز با فرض ماه‌های ۳۰ روزه (سال ۳۶۰ روزه)")]
        public static object J_DAYS360(
            [ExcelArgument(Name = "start_date", Description = "تاریخ شروع")] object start,
            [ExcelArgument(Name = "end_date", Description = "تاریخ پایان")] object end,
            [ExcelArgument(Name = "method", Description = "FALSE یا خالی = روش آمریکایی، TRUE = روش اروپایی")] object method)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            // method goes through Bool, so only TRUE, "TRUE", "1" or a nonzero number select the
            // European method. Any other value selects the American one.
            return Util.Lift(v => JalaliExcelFunctions.J_DAYS360(v[0], v[1], Bool(v[2])),
                             false, start, end, method);
        }

        // = J_EDATE("1405/09/20",3)                             → 1405/12/20
        [ExcelFunction(Name = "J_EDATE", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل EDATE: تاریخ شمسی چند ماه بعد یا قبل (آخر ماه رعایت می‌شود)")]
        public static object J_EDATE(
            [ExcelArgument(Name = "start_date", Description = DateHelp)] object start,
            [ExcelArgument(Name = "months", Description = "تعداد ماه (منفی = قبل)")] object months,
            [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            // The month shift is delegated to JalaliFunctions.J_ADDMONTH, not
            // JalaliExcelFunctions. The month count and mode are both read with Util.Int.
            return Util.Lift(v => JalaliFunctions.J_ADDMONTH(v[0], Util.Int(v[1]), Util.Int(v[2])),
                             true, start, months, mode);
        }

        [ExcelFunction(Name = "J_WEEKNUM", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل WEEKNUM: شمارهٔ هفته در سال شمسی (هفتهٔ شامل ۱ فروردین = هفتهٔ ۱)")]
        public static object J_WEEKNUM(
            [ExcelArgument(Name = "serial_number", Description = DateHelp)] object date,
            [ExcelArgument(Name = "return_type", Description =
                "شروع هفته؛ خالی یا 16 = شنبه، 1 = یکشنبه، 2 یا 11 = دوشنبه … 15 = جمعه")] object returnType)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            // return_type is read with Util.Int, and that integer is all
            // JalaliExcelFunctions.J_WEEKNUM receives to choose the week's first day.
            return Util.Lift(v => JalaliExcelFunctions.J_WEEKNUM(v[0], Util.Int(v[1])),
                             true, date, returnType);
        }

        [ExcelFunction(Name = "J_ISOWEEKNUM", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل ISOWEEKNUM: هفته از شنبه؛ هفتهٔ ۱ = اولین هفته‌ای که حداقل ۴ روزش در سال جدید است")]
        public static object J_ISOWEEKNUM(
            [ExcelArgument(Name = "date", Description = DateHelp)] object date)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            // There is only one input, so this uses Util.Map instead of Util.Lift, just as
            // J_DATEVALUE does.
            return Util.Map(date, x => JalaliExcelFunctions.J_ISOWEEKNUM(x));
        }

        [ExcelFunction(Name = "J_NETWORKDAYS", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل NETWORKDAYS: تعداد روزهای کاری بین دو تاریخ شمسی (تعطیل هفتگی: جمعه)")]
        public static object J_NETWORKDAYS(
            [ExcelArgument(Name = "start_date", Description = "تاریخ شروع")] object start,
            [ExcelArgument(Name = "end_date", Description = "تاریخ پایان")] object end,
            [ExcelArgument(Name = "holidays", Description = HolHelp)] object holidays)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            bool[] mask;
            HashSet<DateTime> hol;
            // Passing null asks WeekendMask for its default mask, because this variant has no
            // weekend argument. Both the mask and the holiday set are built once here and shared
            // by every call inside Util.Lift.
            try { mask = JalaliExcelFunctions.WeekendMask(null); hol = JalaliExcelFunctions.Holidays(CleanRange(holidays)); }
            catch { return ExcelError.ExcelErrorValue; }
            return Util.Lift(v => JalaliExcelFunctions.NetworkDays(v[0], v[1], mask, hol), false, start, end);
        }

        [ExcelFunction(Name = "J_NETWORKDAYS.INTL", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل NETWORKDAYS.INTL: روزهای کاری با تعطیلات هفتگی دلخواه (مثلاً پنجشنبه و جمعه = 6)")]
        public static object J_NETWORKDAYS_INTL(
            [ExcelArgument(Name = "start_date", Description = "تاریخ شروع")] object start,
            [ExcelArgument(Name = "end_date", Description = "تاریخ پایان")] object end,
            [ExcelArgument(Name = "weekend", Description = WeekendHelp)] object weekend,
            [ExcelArgument(Name = "holidays", Description = HolHelp)] object holidays)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            bool[] mask;
            HashSet<DateTime> hol;
            // Unlike J_NETWORKDAYS, the weekend argument goes through Clean first, so an error
            // value there becomes #VALUE! instead of reaching WeekendMask. The mask is built
            // before the holidays, so a bad weekend code stops the call before the holiday range
            // is read.
            try { mask = JalaliExcelFunctions.WeekendMask(Clean(weekend)); hol = JalaliExcelFunctions.Holidays(CleanRange(holidays)); }
            catch { return ExcelError.ExcelErrorValue; }
            return Util.Lift(v => JalaliExcelFunctions.NetworkDays(v[0], v[1], mask, hol), false, start, end);
        }

        [ExcelFunction(Name = "J_WORKDAY", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل WORKDAY: تاریخ شمسی بعد از چند روز کاری (تعطیل هفتگی: جمعه)")]
        public static object J_WORKDAY(
            [ExcelArgument(Name = "start_date", Description = DateHelp)] object start,
            [ExcelArgument(Name = "days", Description = "تعداد روز کاری (منفی = قبل)")] object days,
            [ExcelArgument(Name = "holidays", Description = HolHelp)] object holidays,
            [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            bool[] mask;
            HashSet<DateTime> hol;
            // Same fixed default mask as J_NETWORKDAYS, built once before Util.Lift so that every
            // start and day-count pair uses the same mask and holiday set.
            try { mask = JalaliExcelFunctions.WeekendMask(null); hol = JalaliExcelFunctions.Holidays(CleanRange(holidays)); }
            catch { return ExcelError.ExcelErrorValue; }
            // The day count is read with Util.Int and may be negative to count backward. The mode
            // argument controls how the resulting date is written.
            return Util.Lift(v => JalaliExcelFunctions.WorkDay(v[0], Util.Int(v[1]), mask, hol, Util.Int(v[2])),
                             false, start, days, mode);
        }

        [ExcelFunction(Name = "J_WORKDAY.INTL", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل WORKDAY.INTL: تاریخ بعد از چند روز کاری با تعطیلات هفتگی دلخواه")]
        public static object J_WORKDAY_INTL(
            [ExcelArgument(Name = "start_date", Description = DateHelp)] object start,
            [ExcelArgument(Name = "days", Description = "تعداد روز کاری")] object days,
            [ExcelArgument(Name = "weekend", Description = WeekendHelp)] object weekend,
            [ExcelArgument(Name = "holidays", Description = HolHelp)] object holidays,
            [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            bool[] mask;
            HashSet<DateTime> hol;
            // The weekend code is cleaned and turned into a mask exactly as in J_NETWORKDAYS_INTL.
            // Both inputs must be valid before any date is calculated.
            try { mask = JalaliExcelFunctions.WeekendMask(Clean(weekend)); hol = JalaliExcelFunctions.Holidays(CleanRange(holidays)); }
            catch { return ExcelError.ExcelErrorValue; }
            return Util.Lift(v => JalaliExcelFunctions.WorkDay(v[0], Util.Int(v[1]), mask, hol, Util.Int(v[2])),
                             false, start, days, mode);
        }

        [ExcelFunction(Name = "J_YEARFRAC", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل YEARFRAC: کسری از سال شمسی بین دو تاریخ")]
        public static object J_YEARFRAC(
            [ExcelArgument(Name = "start_date", Description = "تاریخ شروع")] object start,
            [ExcelArgument(Name = "end_date", Description = "تاریخ پایان")] object end,
            [ExcelArgument(Name = "basis", Description = "0 = 30/360 آمریکایی، 1 = واقعی/واقعی، 2 = واقعی/360، 3 = واقعی/365، 4 = 30/360 اروپایی")] object basis)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            // basis is read with Util.Int, and that integer is all JalaliExcelFunctions.J_YEARFRAC
            // receives to choose the day-count convention.
            return Util.Lift(v => JalaliExcelFunctions.J_YEARFRAC(v[0], v[1], Util.Int(v[2])),
                             false, start, end, basis);
        }

        [ExcelFunction(Name = "J_TEXT", Category = Util.CatJalali, IsThreadSafe = true,
                       Description = "معادل TEXT برای تاریخ شمسی: J_TEXT(A1;\"dddd d mmmm yyyy\") → «جمعه 12 مرداد 1403»")]
        public static object J_TEXT(
            [ExcelArgument(Name = "value", Description = DateHelp)] object value,
            [ExcelArgument(Name = "format_text", Description =
                "yyyy yy | m mm mmmm(نام ماه) | d dd dddd(نام روز) | hh:mm:ss")] object format,
            [ExcelArgument(Name = "persian_digits", Description = "TRUE = ارقام فارسی")] object persianDigits)
        {
            if (!LicenseManager.IsPro) return "نیاز به لایسنس TaldaLor";
            // If Util.Str yields null for the format, "yyyy/mm/dd" is used. persian_digits goes
            // through Bool, so only a true-like value switches the output to Persian digits.
            return Util.Lift(v => JalaliExcelFunctions.J_TEXT(v[0], Util.Str(v[1]) ?? "yyyy/mm/dd", Bool(v[2])),
                             true, value, format, persianDigits);
        }
    }
}
