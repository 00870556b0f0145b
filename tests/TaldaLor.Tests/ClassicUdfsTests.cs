/*
 * The classic (free) worksheet functions of ClassicUdfs, called by their Excel names with
 * Excel-DNA's marshalling (numbers as double, omitted arguments as ExcelMissing), one test per
 * function, then the mode rules and error paths they share.
 */
using System;
using ExcelDna.Integration;
using TaldaLor.AddIn;
using Xunit;
using static TaldaLor.Tests.TestKit;

namespace TaldaLor.Tests
{
    public class ClassicUdfsTests
    {
        static object Call(string name, params object[] args) => Udf(typeof(ClassicUdfs), name, args);

        [Theory]
        [InlineData("J_ADDDAY", "1403/12/30", 1.0, 1.0, "1404/01/01")]
        [InlineData("J_SUBDAY", "1404/01/01", 1.0, 1.0, "1403/12/30")]
        [InlineData("J_NORMDATE", "1403/5/2", null, null, 14030502.0)]
        [InlineData("J_DIFF", "1403/01/01", "1404/01/01", null, 366)]
        [InlineData("J_JALALDATE", "2024/08/02", 1.0, null, "1403/05/12")]
        [InlineData("J_GREGORIANDATE", "1403/05/12", 1.0, null, "2024/08/02")]
        [InlineData("J_WEEKDAY", "1405/09/20", 16.0, null, 7)]
        [InlineData("TbH", "1403/05/12", 2.0, null, "جمعه، دوازدهم مرداد یک هزار و چهارصد و سه")]
        [InlineData("FDate", "14030512", null, null, "1403/05/12")]
        [InlineData("JalaliDate", 20240802.0, "long", null, "14030512")]
        [InlineData("GregorianDate", 14030512.0, "long", null, "20240802")]
        [InlineData("Horof", 1500000.0, null, null, "یک میلیون و پانصد هزار")]
        [InlineData("AbH", 12.25, null, null, "دوازده ممیز بیست و پنج صدم")]
        public void Function_gives_the_catalog_result(string name, object a, object b, object c, object expected)
        {
            Assert.Equal(expected, Call(name, a, b, c));
        }

        [Fact]
        public void J_TODAY_is_todays_Jalali_date()
        {
            Assert.Equal(Call("J_JALALDATE", DateTime.Today.ToOADate(), 1.0), Call("J_TODAY", 1.0));
            Assert.Equal(Call("J_JALALDATE", DateTime.Today.ToOADate()), Call("J_TODAY"));
        }

        // A blank mode gives a two-digit year (the four-digit forms are in the test above).
        [Theory]
        [InlineData("J_ADDDAY", "1403/12/30", 1.0, "04/01/01")]
        [InlineData("J_GREGORIANDATE", "1403/05/12", null, "24/08/02")]
        [InlineData("JalaliDate", 20240802.0, null, "030512")]
        [InlineData("GregorianDate", "14030512", "short", "240802")]
        public void Short_modes_give_two_digit_years(string name, object date, object n, string expected)
        {
            Assert.Equal(expected, Call(name, date, n));
        }

        [Theory]
        [InlineData(null, 6)]          // 0..6 from Saturday
        [InlineData(1.0, "جمعه")]
        [InlineData(2.0, 5)]           // Excel: Monday = 1
        [InlineData(3.0, 4)]           // Excel: Monday = 0
        public void J_WEEKDAY_modes(object mode, object expected)
        {
            Assert.Equal(expected, Call("J_WEEKDAY", "1405/09/20", mode));
        }

        [Theory]
        [InlineData(0.0, null, "12 مرداد 1403")]
        [InlineData(1.0, null, "دوازدهم مرداد یک هزار و چهارصد و سه")]
        [InlineData(0.0, 1300.0, "12 مرداد 1303")]   // century completes the two-digit year
        public void TbH_modes_and_century(double mode, object century, string expected)
        {
            Assert.Equal(expected, Call("TbH", century == null ? "1403/05/12" : "03/05/12", mode, century));
        }

        [Fact]
        public void Gregorian_inputs_are_read_as_Gregorian()
        {
            Assert.Equal("1403/05/12", Call("J_JALALDATE", 45506.0, 1.0));      // a real Excel date
            Assert.Equal("14030512", Call("JalaliDate", "2024-08-02", "long"));
        }

        [Fact]
        public void Bad_input_gives_VALUE_blank_gives_blank_and_errors_pass_through()
        {
            Assert.Equal(ExcelError.ExcelErrorValue, Call("J_ADDDAY", "1404/12/30", 1.0, 1.0));   // Esfand 30 of a common year
            Assert.Equal(ExcelError.ExcelErrorValue, Call("J_WEEKDAY", "1405/09/20", 9.0));       // unknown code
            Assert.Equal(ExcelError.ExcelErrorValue, Call("TbH", "1403/05/12", 3.0));
            Assert.Equal(ExcelError.ExcelErrorValue, Call("J_JALALDATE", "2023/02/29", 1.0));
            Assert.Equal(ExcelError.ExcelErrorValue, Call("J_DIFF", ExcelEmpty.Value, "1404/01/01"));
            Assert.Equal(ExcelError.ExcelErrorValue, Call("Horof", 12.5));
            Assert.Equal("", Call("J_ADDDAY", ExcelEmpty.Value, 1.0));
            Assert.Equal(ExcelError.ExcelErrorNA, Call("FDate", ExcelError.ExcelErrorNA));
        }

        [Fact]
        public void A_range_argument_spills_one_result_per_cell()
        {
            var r = (object[,])Call("FDate", new object[,] { { "14030512" }, { 14040101.0 }, { ExcelEmpty.Value } });
            Assert.Equal(new object[,] { { "1403/05/12" }, { "1404/01/01" }, { "" } }, r);
        }
    }
}
