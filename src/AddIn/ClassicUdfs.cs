/*
 * Exposes the solar-calendar and number-to-words worksheet functions to Excel, each a thin wrapper
 * that hands its raw cell arguments to ClassicFunctions or PersianNumberWords. The wrappers go
 * through one of three Util helpers: Safe for J_TODAY, Map for single-argument functions, and Lift
 * for functions taking several arguments, with the argument values reaching the lambda as v[0],
 * v[1] and so on in parameter order. Mode and count arguments are turned into numbers with
 * Util.Int or into text with Util.Str. SafeInt gives other add-in code a way to read an integer
 * that reports failure through an out parameter.
 */
using System;
using ExcelDna.Integration;
using TaldaLor.Core;

namespace TaldaLor.AddIn
{
    public static class ClassicUdfs
    {
        /// <summary>
        /// Tooltip shared by the mode argument of the functions that can return a date: 1 gives a
        /// four-digit year, while empty or 0 gives a two-digit year.
        /// </summary>
        const string ModeHelp =
            "1 = سال چهاررقمی (1403/05/12) — خالی یا 0 = دورقمی (03/05/12)";

        /// <summary>
        /// Tooltip shared by the solar-date arguments; it advertises slashed, Persian-digit, packed
        /// eight-digit and real Excel date inputs.
        /// </summary>
        const string JHelp =
            "تاریخ شمسی، مثل 1403/05/12 یا ۱۴۰۳/۵/۱۲ یا 14030512 یا یک تاریخ واقعی اکسل";

        /// <summary>
        /// IsVolatile makes Excel recalculate this function on every recalculation, so cells using
        /// it follow the calendar day without any input changing.
        /// </summary>
        [ExcelFunction(
            Name = "J_TODAY",
            Category = Util.CatClassic,
            IsVolatile = true,
            IsThreadSafe = true,
            Description = "معادل TODAY: تاریخ شمسی امروز")]
        public static object J_TODAY(
            [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
        {
            // Today's date is read here and passed in, so ClassicFunctions.J_TODAY only formats
            // the date it is given.
            return Util.Safe(() => ClassicFunctions.J_TODAY(Util.Int(mode), DateTime.Today));
        }

        [ExcelFunction(
            Name = "J_WEEKDAY",
            Category = Util.CatClassic,
            IsThreadSafe = true,
            Description = "معادل WEEKDAY: خالی = 0 (شنبه) تا 6، 1 = نام روز، 16 = شنبه=1 تا جمعه=7، و کدهای 2، 3، 11 تا 17 مثل اکسل")]
        public static object J_WEEKDAY(
            [ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate,
            [ExcelArgument(Name = "mode", Description =
                "خالی = 0 تا 6 از شنبه، 1 = نام روز، 16 = 1 تا 7 از شنبه، 2/3/11-17 مثل WEEKDAY اکسل")] object mode)
        {
            // Per the description, empty mode gives 0 to 6 from Saturday, 1 gives the day name, 16
            // gives Saturday=1 to Friday=7, and 2, 3 and 11 to 17 follow Excel's WEEKDAY codes.
            return Util.Lift(v => ClassicFunctions.J_WEEKDAY(v[0], Util.Int(v[1])), true, jdate, mode);
        }

        [ExcelFunction(
            Name = "J_NORMDATE",
            Category = Util.CatClassic,
            IsThreadSafe = true,
            Description = "تبدیل 1403/5/2 به 14030502")]
        public static object J_NORMDATE(
            [ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate)
        {
            // Per the description, a date such as 1403/5/2 comes back packed and zero-padded as
            // 14030502.
            return Util.Map(jdate, x => ClassicFunctions.J_NORMDATE(x));
        }

        [ExcelFunction(
            Name = "J_ADDDAY",
            Category = Util.CatClassic,
            IsThreadSafe = true,
            Description = "اضافه کردن چند روز به تاریخ شمسی")]
        public static object J_ADDDAY(
            [ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate,
            [ExcelArgument(Name = "Number", Description = "تعداد روز")] object number,
            [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
        {
            // Number and mode are both converted with Util.Int before ClassicFunctions.J_ADDDAY
            // sees them.
            return Util.Lift(v => ClassicFunctions.J_ADDDAY(v[0], Util.Int(v[1]), Util.Int(v[2])), true, jdate, number, mode);
        }

        [ExcelFunction(
            Name = "J_SUBDAY",
            Category = Util.CatClassic,
            IsThreadSafe = true,
            Description = "کم کردن چند روز از تاریخ شمسی")]
        public static object J_SUBDAY(
            [ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate,
            [ExcelArgument(Name = "Number", Description = "تعداد روز")] object number,
            [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
        {
            return Util.Lift(v => ClassicFunctions.J_SUBDAY(v[0], Util.Int(v[1]), Util.Int(v[2])), true, jdate, number, mode);
        }

        [ExcelFunction(
            Name = "J_DIFF",
            Category = Util.CatClassic,
            IsThreadSafe = true,
            Description = "تعداد روز از تاریخ اول تا تاریخ دوم")]
        public static object J_DIFF(
            [ExcelArgument(Name = "Jdate1", Description = "تاریخ شروع")] object jdate1,
            [ExcelArgument(Name = "JDate2", Description = "تاریخ پایان")] object jdate2)
        {
            // Unlike the other Lift calls, this one passes false and no mode argument.
            return Util.Lift(v => ClassicFunctions.J_DIFF(v[0], v[1]), false, jdate1, jdate2);
        }

        [ExcelFunction(
            Name = "J_JALALDATE",
            Category = Util.CatClassic,
            IsThreadSafe = true,
            Description = "میلادی به شمسی (ورودی: 2024/08/02 یا یک تاریخ واقعی اکسل)")]
        public static object J_JALALDATE(
            [ExcelArgument(Name = "MDate", Description = "تاریخ میلادی")] object mdate,
            [ExcelArgument(Name = "mode", Description = ModeHelp)] object mode)
        {
            return Util.Lift(v => ClassicFunctions.J_JALALDATE(v[0], Util.Int(v[1])), true, mdate, mode);
        }

        [ExcelFunction(
            Name = "J_GREGORIANDATE",
            Category = Util.CatClassic,
            IsThreadSafe = true,
            Description = "شمسی به میلادی (به\u200Cصورت متن)")]
        public static object J_GREGORIANDATE(
            [ExcelArgument(Name = "MDate", Description = JHelp)] object jdate,
            [ExcelArgument(Name = "mode", Description = "1 = 2024/08/02 — خالی = 24/08/02")] object mode)
        {
            // The first parameter is registered under the name MDate but is passed on as a solar
            // date; mode 1 gives 2024/08/02 and empty gives 24/08/02.
            return Util.Lift(v => ClassicFunctions.J_GREGORIANDATE(v[0], Util.Int(v[1])), true, jdate, mode);
        }

        [ExcelFunction(
            Name = "TbH",
            Category = Util.CatClassic,
            IsThreadSafe = true,
            Description = "تاریخ به حروف: 0 = «12 مرداد 1403»، 1 = «دوازدهم مرداد یک هزار و ...»، 2 = همراه نام روز")]
        public static object TbH(
            [ExcelArgument(Name = "Jdate", Description = JHelp)] object jdate,
            [ExcelArgument(Name = "mode", Description = "0، 1 یا 2")] object mode,
            [ExcelArgument(Name = "Century", Description = "برای سال دورقمی؛ پیش\u200Cفرض 1400")] object century)
        {
            // 1400 is passed as the fallback to Util.Int, matching the described default century
            // used to expand a two-digit year.
            return Util.Lift(v => ClassicFunctions.TbH(v[0], Util.Int(v[1]), Util.Int(v[2], 1400)), true, jdate, mode, century);
        }

        [ExcelFunction(
            Name = "FDate",
            Category = Util.CatClassic,
            IsThreadSafe = true,
            Description = "14030512 → 1403/05/12")]
        public static object FDate(object jdate)
        {
            return Util.Map(jdate, x => ClassicFunctions.FDate(x));
        }

        [ExcelFunction(
            Name = "JalaliDate",
            Category = Util.CatClassic,
            IsThreadSafe = true,
            Description = "20240802 → 14030512 (بدون اسلش)")]
        public static object JalaliDate(
            object gdate,
            [ExcelArgument(Name = "mode", Description = "\"long\" = سال چهاررقمی")] object mode)
        {
            // Mode is read as text, not as a number; the description gives "long" as the value for
            // a four-digit year.
            return Util.Lift(v => ClassicFunctions.JalaliDate(v[0], Util.Str(v[1])), true, gdate, mode);
        }

        [ExcelFunction(
            Name = "GregorianDate",
            Category = Util.CatClassic,
            IsThreadSafe = true,
            Description = "14030512 → 20240802 (بدون اسلش)")]
        public static object GregorianDate(
            object jdate,
            [ExcelArgument(Name = "mode", Description = "\"long\" = سال چهاررقمی")] object mode)
        {
            return Util.Lift(v => ClassicFunctions.GregorianDate(v[0], Util.Str(v[1])), true, jdate, mode);
        }

        [ExcelFunction(
            Name = "Horof",
            Category = Util.CatWords,
            IsThreadSafe = true,
            Description = "عدد صحیح به حروف فارسی")]
        public static object Horof(
            [ExcelArgument(Name = "Number", Description = "عدد")] object number)
        {
            // Horof takes whole numbers, while AbH below also handles up to five decimal places.
            return Util.Map(number, x => PersianNumberWords.Horof(x));
        }

        [ExcelFunction(
            Name = "AbH",
            Category = Util.CatWords,
            IsThreadSafe = true,
            Description = "عدد (با اعشار تا ۵ رقم) به حروف فارسی؛ مثلاً «دوازده ممیز پنج دهم»")]
        public static object AbH(
            [ExcelArgument(Name = "Number", Description = "عدد")] object number)
        {
            return Util.Map(number, x => PersianNumberWords.AbH(x));
        }

        /// <summary>
        /// Reads o as an integer, with def as the fallback handed to Util.Int, and reports failure
        /// through error instead of throwing; the 0 returned on failure is not def, so callers must
        /// check error first.
        /// </summary>
        internal static int SafeInt(object o, out object error, int def = 0)
        {
            error = null;
            if (o is ExcelError)
            {
                // An Excel error arriving as input is passed back unchanged, so the caller can
                // return the same error the cell received.
                error = o;
                return 0;
            }

            try
            {
                return Util.Int(o, def);
            }
            catch
            {
                // Any exception from the conversion becomes #NUM!.
                error = ExcelError.ExcelErrorNum;
                return 0;
            }
        }
    }
}
