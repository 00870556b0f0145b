/*
 * Tests of the Iranian identifier functions (IdUdfs → IranIds): national code with its issuing
 * place, legal-entity ID, bank card and Sheba, called as Excel would call them, and the
 * TextCleaner rules that use the national-code check.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using TaldaLor.AddIn;
using TaldaLor.Core;
using Xunit;

namespace TaldaLor.Tests
{
    public class IdTests
    {
        private static readonly Dictionary<string, Func<object, object>> Udf = new Dictionary<string, Func<object, object>>
        {
            ["ISCODEMELLI"] = IdUdfs.ISCODEMELLI, ["ISSHENASEMELLI"] = IdUdfs.ISSHENASEMELLI,
            ["ISCARDNO"] = IdUdfs.ISCARDNO, ["ISSHEBA"] = IdUdfs.ISSHEBA,
        };

        [Fact]
        public void NationalCode()
        {
            Assert.Equal(true, IdUdfs.ISCODEMELLI("0010350829"));
            Assert.Equal(false, IdUdfs.ISCODEMELLI("0012345678"));
            Assert.Equal("کرج", IdUdfs.CODEMELLI_CITY("0310000000"));
            Assert.Equal("البرز", IdUdfs.CODEMELLI_PROVINCE("0310000000"));
            Assert.Equal("0012345678", IdUdfs.CODEMELLI_FIX(12345678.0));
        }

        [Fact]
        public void LegalEntityId() => Assert.Equal(true, IdUdfs.ISSHENASEMELLI("10380284790"));

        [Fact]
        public void Card()
        {
            Assert.Equal(true, IdUdfs.ISCARDNO("6104-3370-0000-0008"));
            Assert.Equal(false, IdUdfs.ISCARDNO("6104337000000000"));
            Assert.Equal("ملت", IdUdfs.CARD_BANK("6104337000000000"));
        }

        [Fact]
        public void Sheba()
        {
            Assert.Equal(true, IdUdfs.ISSHEBA("IR820540102680020817909002"));
            Assert.Equal("پارسیان", IdUdfs.SHEBA_BANK("IR820540102680020817909002"));
        }

        [Fact]
        public void RangeMapsCellByCell()
        {
            var r = (object[,])IdUdfs.ISCODEMELLI(new object[,] { { "0010350829", ExcelEmpty.Value }, { ExcelError.ExcelErrorRef, "0012345678" } });
            Assert.Equal(new object[,] { { true, "" }, { ExcelError.ExcelErrorRef, false } }, r);
        }

        // Excel drops the leading zeros of a code typed as a number; 8 and 9 digits are padded, other lengths are not codes.
        [Theory]
        [InlineData(10350829.0, true, "0010350829")]
        [InlineData("310000009", true, "0310000009")]
        [InlineData(1035082.0, false, null)]
        [InlineData("00010350829", false, null)]
        public void LeadingZeros(object code, bool valid, string? fixedCode)
        {
            Assert.Equal(valid, IdUdfs.ISCODEMELLI(code));
            Assert.Equal(fixedCode ?? (object)ExcelError.ExcelErrorNA, IdUdfs.CODEMELLI_FIX(code));
        }

        [Theory]
        [InlineData("ISCODEMELLI", "۰۰۱۰۳۵۰۸۲۹", true)]
        [InlineData("ISCODEMELLI", "٠٠١٠٣٥٠٨٢٩", true)]
        [InlineData("ISCODEMELLI", "001-035082-9", true)]
        [InlineData("ISCODEMELLI", "0010350829/", false)]
        [InlineData("ISCARDNO", "۶۱۰۴ ۳۳۷۰ ۰۰۰۰ ۰۰۰۸", true)]
        [InlineData("ISSHEBA", "ir82 0540 1026 8002 0817 9090 02", true)]
        [InlineData("ISSHEBA", "820540102680020817909002", true)]
        public void PersianDigitsAndSeparators(string udf, string text, bool valid) => Assert.Equal(valid, Udf[udf](text));

        // r = Σ d[i]·(10−i) mod 11: the check digit is r itself when r < 2, else 11 − r.
        // Legal-entity ID: a remainder of 10 counts as 0. Sheba: mod 97 must be 1.
        [Theory]
        [InlineData("ISCODEMELLI", "0010000070", true)]      // r = 0
        [InlineData("ISCODEMELLI", "1234567891", true)]      // r = 1
        [InlineData("ISCODEMELLI", "1234567890", false)]
        [InlineData("ISSHENASEMELLI", "10380284700", true)]  // remainder 10
        [InlineData("ISSHENASEMELLI", "10380284701", false)]
        [InlineData("ISSHEBA", "IR830540102680020817909002", false)]
        public void CheckDigits(string udf, string id, bool valid) => Assert.Equal(valid, Udf[udf](id));

        [Fact]
        public void UnknownCodesGiveNA()
        {
            Assert.Equal(ExcelError.ExcelErrorNA, IdUdfs.CODEMELLI_CITY("0090000000"));
            Assert.Equal(ExcelError.ExcelErrorNA, IdUdfs.CARD_BANK("1234567890123452"));
            Assert.Equal(ExcelError.ExcelErrorNA, IdUdfs.SHEBA_BANK("IR990990000000000000000000"));
            Assert.Equal(ExcelError.ExcelErrorNA, IdUdfs.CARD_BANK("610433700000000"));   // 15 digits
        }

        // Zanjan and East-Azerbaijan prefixes once named Isfahan.
        [Theory]
        [InlineData("4270000000", "زنجان")]
        [InlineData("6150000000", "زنجان")]
        [InlineData("1580000000", "آذربایجان شرقی")]
        public void ProvinceOfPrefix(string code, string province) => Assert.Equal(province, IdUdfs.CODEMELLI_PROVINCE(code));

        // 9120000006 is a valid national code, 9120000000 is not; with both rules on a valid code wins over the mobile form.
        [Theory]
        [InlineData(9120000000.0, true, true, "09120000000", 6)]
        [InlineData(9120000006.0, true, true, "9120000006", 5)]
        [InlineData("9120000006", true, false, "09120000006", 6)]
        [InlineData(10350829.0, false, true, "0010350829", 5)]
        [InlineData("۱۰۳۵۰۸۲۹", false, true, "0010350829", 5)]
        [InlineData("12345678", false, true, "12345678", -1)]
        public void CleanerNationalCodeAndMobile(object value, bool mobile, bool codeMelli, string expected, int rule)
        {
            var applied = new List<int>();
            var r = TextCleaner.Clean(value, new CleanOptions { Mobile = mobile, CodeMelli = codeMelli }, applied);
            Assert.Equal(expected, r);
            Assert.Equal(rule >= 0, applied.Contains(rule));
        }
    }
}
