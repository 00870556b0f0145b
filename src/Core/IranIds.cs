/*
 * Checks Iranian identifiers: the 10-digit national code (کد ملی) with its issuing place from
 * NationalCodeData, the 11-digit legal-entity ID (شناسه ملی), the 16-digit bank card number (Luhn)
 * and the Sheba account number (IBAN, ISO 7064 mod 97). Every input is first brought to a plain
 * ASCII digit string by Digits: Persian and Arabic digits are read as digits, spaces and hyphens
 * are dropped, and anything else rejects the value. The two bank tables map a card's first six
 * digits and a Sheba's three-digit bank code to the bank's short name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TaldaLor.Core
{
    internal static class IranIds
    {
        /// <summary>پیش‌شمارهٔ ۶ رقمی کارت (BIN) → نام بانک.</summary>
        private static readonly Dictionary<string, string> CardBins = new Dictionary<string, string>
        {
            ["603799"] = "ملی",
            ["589210"] = "سپه",
            ["627648"] = "توسعه صادرات",
            ["627961"] = "صنعت و معدن",
            ["603770"] = "کشاورزی",
            ["639217"] = "کشاورزی",
            ["628023"] = "مسکن",
            ["627760"] = "پست بانک",
            ["502908"] = "توسعه تعاون",
            ["627412"] = "اقتصاد نوین",
            ["622106"] = "پارسیان",
            ["639194"] = "پارسیان",
            ["627884"] = "پارسیان",
            ["502229"] = "پاسارگاد",
            ["639347"] = "پاسارگاد",
            ["627488"] = "کارآفرین",
            ["621986"] = "سامان",
            ["639346"] = "سینا",
            ["639607"] = "سرمایه",
            ["636214"] = "آینده",
            ["502806"] = "شهر",
            ["502938"] = "دی",
            ["603769"] = "صادرات",
            ["610433"] = "ملت",
            ["991975"] = "ملت",
            ["627353"] = "تجارت",
            ["585983"] = "تجارت",
            ["589463"] = "رفاه",
            ["627381"] = "انصار",
            ["505785"] = "ایران زمین",
            ["636949"] = "حکمت ایرانیان",
            ["606373"] = "قرض‌الحسنه مهر ایران",
            ["639599"] = "قوامین",
            ["504172"] = "قرض‌الحسنه رسالت",
            ["505416"] = "گردشگری",
            ["636795"] = "مرکزی",
            ["585947"] = "خاورمیانه",
        };

        /// <summary>کد ۳ رقمی بانک در شبا (سه رقم پس از IRkk) → نام بانک.</summary>
        private static readonly Dictionary<string, string> ShebaBanks = new Dictionary<string, string>
        {
            ["010"] = "مرکزی",
            ["011"] = "صنعت و معدن",
            ["012"] = "ملت",
            ["013"] = "رفاه",
            ["014"] = "مسکن",
            ["015"] = "سپه",
            ["016"] = "کشاورزی",
            ["017"] = "ملی",
            ["018"] = "تجارت",
            ["019"] = "صادرات",
            ["020"] = "توسعه صادرات",
            ["021"] = "پست بانک",
            ["022"] = "توسعه تعاون",
            ["053"] = "کارآفرین",
            ["054"] = "پارسیان",
            ["055"] = "اقتصاد نوین",
            ["056"] = "سامان",
            ["057"] = "پاسارگاد",
            ["058"] = "سرمایه",
            ["059"] = "سینا",
            ["060"] = "قرض‌الحسنه مهر ایران",
            ["061"] = "شهر",
            ["062"] = "آینده",
            ["063"] = "انصار",
            ["064"] = "گردشگری",
            ["065"] = "حکمت ایرانیان",
            ["066"] = "دی",
            ["069"] = "ایران زمین",
            ["070"] = "قرض‌الحسنه رسالت",
            ["078"] = "خاورمیانه",
        };

        /// <summary>
        /// The value as ASCII digits, or null. A double must be a whole, non-negative number; text
        /// may use Persian or Arabic digits with spaces and hyphens between them.
        /// </summary>
        private static string Digits(object value)
        {
            if (value is double d)
                return d >= 0 && d == Math.Floor(d) && d < 1e18 ? ((long)d).ToString(CultureInfo.InvariantCulture) : null;
            if (!(value is string s)) return null;
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == ' ' || c == '-' || c == '\u00A0') continue;
                if (!char.IsDigit(c)) return null;
                b.Append((char)('0' + (int)char.GetNumericValue(c)));
            }
            return b.Length == 0 ? null : b.ToString();
        }

        /// <summary>کد ملی ۱۰ رقمی به‌صورت متن؛ ۸ و ۹ رقمی با صفرهای ابتدا کامل می‌شود. رقم کنترل بررسی نمی‌شود.</summary>
        public static string NormalizeCodeMelli(object code)
        {
            var s = Digits(code);
            return s == null || s.Length < 8 || s.Length > 10 ? null : s.PadLeft(10, '0');
        }

        public static bool IsCodeMelli(object code)
        {
            var s = NormalizeCodeMelli(code);
            if (s == null) return false;
            int sum = 0;
            for (int i = 0; i < 9; i++) sum += (s[i] - '0') * (10 - i);
            int r = sum % 11;
            return s[9] - '0' == (r < 2 ? r : 11 - r);
        }

        /// <summary>استان و شهر صدور از سه رقم اول؛ null اگر پیش‌شماره ناشناخته باشد.</summary>
        public static (string Province, string City)? CodeMelliPlace(object code)
        {
            var s = NormalizeCodeMelli(code);
            if (s == null) return null;
            if (NationalCodeData.Prefixes.TryGetValue(s.Substring(0, 3), out var p)) return p;
            return null;
        }

        /// <summary>شناسه ملی ۱۱ رقمی اشخاص حقوقی.</summary>
        public static bool IsShenaseMelli(object id)
        {
            var s = Digits(id);
            if (s == null || s.Length != 11) return false;
            int[] coef = { 29, 27, 23, 19, 17, 29, 27, 23, 19, 17 };
            int t = s[9] - '0' + 2, sum = 0;
            for (int i = 0; i < 10; i++) sum += (s[i] - '0' + t) * coef[i];
            int r = sum % 11;
            if (r == 10) r = 0;
            return s[10] - '0' == r;
        }

        private static string CardDigits(object card)
        {
            var s = Digits(card);
            return s != null && s.Length == 16 ? s : null;
        }

        public static bool IsCardNo(object card)
        {
            var s = CardDigits(card);
            if (s == null) return false;
            // Luhn: from the right, every second digit is doubled (minus 9 when above 9).
            int sum = 0;
            for (int i = 0; i < 16; i++)
            {
                int d = s[15 - i] - '0';
                if (i % 2 == 1) { d *= 2; if (d > 9) d -= 9; }
                sum += d;
            }
            return sum % 10 == 0;
        }

        /// <summary>نام بانک از ۶ رقم اول کارت ۱۶ رقمی (بدون بررسی Luhn)؛ null اگر ناشناخته باشد.</summary>
        public static string CardBank(object card)
        {
            var s = CardDigits(card);
            return s != null && CardBins.TryGetValue(s.Substring(0, 6), out var bank) ? bank : null;
        }

        /// <summary>The 24 digits of a Sheba with its optional "IR" (any case) removed, or null.</summary>
        private static string ShebaDigits(object sheba)
        {
            if (sheba is string t && t.TrimStart().StartsWith("IR", StringComparison.OrdinalIgnoreCase))
                sheba = t.TrimStart().Substring(2);
            var s = Digits(sheba);
            return s != null && s.Length == 24 ? s : null;
        }

        public static bool IsSheba(object sheba)
        {
            var s = ShebaDigits(sheba);
            if (s == null) return false;
            // ISO 13616: the account part, then "IR" as 18 27, then the two check digits; the
            // number taken mod 97 must be 1. The remainder is carried digit by digit.
            int rem = 0;
            foreach (char c in s.Substring(2) + "1827" + s.Substring(0, 2)) rem = (rem * 10 + (c - '0')) % 97;
            return rem == 1;
        }

        /// <summary>نام بانک از سه رقم پس از IRkk (بدون بررسی رقم کنترل)؛ null اگر ناشناخته باشد.</summary>
        public static string ShebaBank(object sheba)
        {
            var s = ShebaDigits(sheba);
            return s != null && ShebaBanks.TryGetValue(s.Substring(2, 3), out var bank) ? bank : null;
        }
    }
}
