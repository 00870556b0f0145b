/*
 * Exposes Iranian identifier checks as Excel worksheet functions. Each one first tests
 * LicenseManager.IsPro and returns a message string instead of a result when it is false.
 * Otherwise it passes its single argument, together with a per-value function, to Util.Map. All
 * parsing and validation live in IranIds. This class only registers names, categories and help
 * text, and for the place lookups it picks one part of the returned pair.
 */
using ExcelDna.Integration;
using TaldaLor.AddIn.Licensing;
using TaldaLor.Core;

namespace TaldaLor.AddIn;

/// <summary>توابع اعتبارسنجی شماره‌های شناسایی ایرانی.</summary>
public static class IdUdfs
{
    /// <summary>
    /// Shared category name, so all these functions appear together in Excel's function wizard.
    /// </summary>
    private const string Cat = "TaldaLor - کد ملی، کارت، شبا";
    /// <summary>
    /// Returned as the cell value when the licence check fails, so a formula receives this text
    /// instead of TRUE/FALSE or a name.
    /// </summary>
    private const string ProNeeded = "نیاز به لایسنس TaldaLor";

    /// <summary>
    /// IsThreadSafe marks the function for Excel's multithreaded recalculation, so the licence
    /// check and the IranIds calls may run on several threads at once.
    /// </summary>
    [ExcelFunction(Name = "ISCODEMELLI", Category = Cat,
        IsThreadSafe = true, Description = "آیا کد ملی معتبر است؟ (صفرهای اول که اکسل حذف کرده خودکار برگردانده می‌شوند)")]
    public static object ISCODEMELLI([ExcelArgument(Name = "Code", Description = "کد ملی ۱۰ رقمی")] object code)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        return Util.Map(code, x => IranIds.IsCodeMelli(x));
    }

    [ExcelFunction(Name = "CODEMELLI_CITY", Category = Cat,
        IsThreadSafe = true, Description = "شهر محل صدور کد ملی (از روی ۳ رقم اول)")]
    public static object CODEMELLI_CITY([ExcelArgument(Name = "Code", Description = "کد ملی")] object code)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        // CodeMelliPlace yields a nullable pair. Item2 is taken as the city, and null is handed
        // back to Util.Map when no place is found.
        return Util.Map(code, x => IranIds.CodeMelliPlace(x) is var p && p != null ? p.Value.Item2 : null);
    }

    [ExcelFunction(Name = "CODEMELLI_PROVINCE", Category = Cat,
        IsThreadSafe = true, Description = "استان محل صدور کد ملی")]
    public static object CODEMELLI_PROVINCE([ExcelArgument(Name = "Code", Description = "کد ملی")] object code)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        // Same lookup as CODEMELLI_CITY, but Item1 is taken as the province.
        return Util.Map(code, x => IranIds.CodeMelliPlace(x) is var p && p != null ? p.Value.Item1 : null);
    }

    [ExcelFunction(Name = "CODEMELLI_FIX", Category = Cat,
        IsThreadSafe = true, Description = "کد ملی را ۱۰ رقمی و متنی برمی‌گرداند (صفرهای اول را اضافه می‌کند)")]
    public static object CODEMELLI_FIX([ExcelArgument(Name = "Code", Description = "کد ملی")] object code)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        return Util.Map(code, x => IranIds.NormalizeCodeMelli(x));
    }

    [ExcelFunction(Name = "ISSHENASEMELLI", Category = Cat,
        IsThreadSafe = true, Description = "آیا شناسه ملی ۱۱ رقمی شرکت معتبر است؟")]
    public static object ISSHENASEMELLI([ExcelArgument(Name = "Id", Description = "شناسه ملی")] object id)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        return Util.Map(id, x => IranIds.IsShenaseMelli(x));
    }

    [ExcelFunction(Name = "ISCARDNO", Category = Cat,
        IsThreadSafe = true, Description = "آیا شماره کارت ۱۶ رقمی معتبر است؟ (الگوریتم Luhn)")]
    public static object ISCARDNO([ExcelArgument(Name = "Card", Description = "شماره کارت (با یا بدون فاصله و خط تیره)")] object card)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        // The argument help allows spaces and hyphens in the input; handling them is left to
        // IranIds.IsCardNo.
        return Util.Map(card, x => IranIds.IsCardNo(x));
    }

    [ExcelFunction(Name = "CARD_BANK", Category = Cat,
        IsThreadSafe = true, Description = "نام بانک از روی ۶ رقم اول کارت")]
    public static object CARD_BANK([ExcelArgument(Name = "Card", Description = "شماره کارت")] object card)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        return Util.Map(card, x => IranIds.CardBank(x));
    }

    [ExcelFunction(Name = "ISSHEBA", Category = Cat,
        IsThreadSafe = true, Description = "آیا شماره شبا معتبر است؟ (با یا بدون IR)")]
    public static object ISSHEBA([ExcelArgument(Name = "Sheba", Description = "شماره شبا")] object sheba)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        return Util.Map(sheba, x => IranIds.IsSheba(x));
    }

    [ExcelFunction(Name = "SHEBA_BANK", Category = Cat,
        IsThreadSafe = true, Description = "نام بانک از روی شماره شبا")]
    public static object SHEBA_BANK([ExcelArgument(Name = "Sheba", Description = "شماره شبا")] object sheba)
    {
        if (!LicenseManager.IsPro) return ProNeeded;
        // Unlike CARD_BANK, the bank is found from the Sheba number, with or without its IR
        // prefix, by IranIds.ShebaBank.
        return Util.Map(sheba, x => IranIds.ShebaBank(x));
    }
}
