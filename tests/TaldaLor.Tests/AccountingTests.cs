/*
 * Tests for the accounting worksheet functions (AccountingUdfs) and their engines: ChequeDue
 * (cheque average due date, the J_RAS functions) and Dso (days sales outstanding by the
 * count-back method, J_DSO). Arguments are passed as Excel-DNA marshals them.
 */
using ExcelDna.Integration;
using TaldaLor.AddIn;
using Xunit;

namespace TaldaLor.Tests
{
    public class AccountingTests
    {
        private static readonly object M = ExcelMissing.Value, E = ExcelEmpty.Value;
        private static object[,] Col(params object[] v)
        {
            var a = new object[v.Length, 1];
            for (int i = 0; i < v.Length; i++) a[i, 0] = v[i];
            return a;
        }

        // Invoices A2:B2 = 1405/01/01, 1000; cheques D2:E2 = 1405/02/01, 400.
        private static object Cheque(object chqDates, object chqAmounts, object terms) =>
            AccountingUdfs.J_RAS_CHEQUE("1405/01/01", 1000.0, chqDates, chqAmounts, terms, M);

        [Theory]
        [InlineData(0.0, "1405/01/09")]   // the mean 46109.5 rounds to the nearest day
        [InlineData(1.0, 46110.0)]
        [InlineData(2.0, 46109.5)]
        public void J_RAS_WeighsTheDatesByTheirAmounts(object result, object expected)
        {
            Assert.Equal(expected, AccountingUdfs.J_RAS(Col("1405/01/01", "1405/01/11"), Col(100.0, 300.0), result));
        }

        [Fact]
        public void J_RAS_DAYS_IsChequeMeanMinusInvoiceMean()
        {
            Assert.Equal(31.0, AccountingUdfs.J_RAS_DAYS("1405/01/01", 1000.0, "1405/02/01", 400.0));
        }

        [Fact]
        public void J_RAS_CHEQUE_DatesTheRemainingChequeSoTheMeanMeetsTheTerms()
        {
            Assert.Equal("1405/05/06", Cheque("1405/02/01", 400.0, 90.0));
        }

        [Fact]
        public void J_RAS_REPORT_SpillsLabelsAndValues()
        {
            var r = (object[,])AccountingUdfs.J_RAS_REPORT("1405/01/01", 1000.0, "1405/02/01", 400.0, 90.0);
            var values = new object[r.GetLength(0)];
            for (int i = 0; i < values.Length; i++) values[i] = r[i, 1];
            Assert.Equal(new object[] { "مقدار", 1000.0, 1.0, "1405/01/01", 400.0, 1.0, "1405/02/01", 31.0, 600.0,
                "1405/03/29", "1405/05/06" }, values);
        }

        [Fact]
        public void J_DSO_CountsBackFromTheReportDate()
        {
            Assert.Equal(40.0, AccountingUdfs.J_DSO(Col("1405/09/05", "1405/08/10", "1405/07/10"),
                Col(2000.0, 3000.0, 3000.0), 4000.0, "1405/09/20", M));
        }

        [Fact]
        public void J_RAS_WithBlankAmountsAveragesTheDatesAndSkipsBlankRows()
        {
            Assert.Equal(45005.0, AccountingUdfs.J_RAS(Col(45000.0, E, 45010.0), M, 2.0));
        }

        [Theory]
        [InlineData(90.0)]
        [InlineData("90")]
        [InlineData("1405/03/29")]
        [InlineData(14050329.0)]
        [InlineData(46192.0)]   // below 10000 is a day count, from 10000 up a date
        public void J_RAS_CHEQUE_ReadsTermsAsDaysOrAsADate(object terms)
        {
            Assert.Equal("1405/05/06", Cheque("1405/02/01", 400.0, terms));
        }

        [Fact]
        public void J_RAS_CHEQUE_FullyPaidIsNA()
        {
            Assert.Equal(ExcelError.ExcelErrorNA, Cheque(Col("1405/02/01", "1405/03/01"), Col(600.0, 400.0), 90.0));
        }

        [Fact]
        public void J_RAS_CHEQUE_WithoutChequesFallsOnTheTarget()
        {
            Assert.Equal("1405/03/29", Cheque(M, M, 90.0));
        }

        [Fact]
        public void ChequesOnly_ReportShowsDashesAndChequeDateIsDiv0()
        {
            object inv = Col(E, E);
            Assert.Equal(ExcelError.ExcelErrorDiv0, AccountingUdfs.J_RAS_CHEQUE(inv, inv, "1405/02/01", 400.0, 90.0, M));
            var r = (object[,])AccountingUdfs.J_RAS_REPORT(inv, inv, "1405/02/01", 400.0, 90.0);
            Assert.Equal(new object[] { "—", "1405/02/01", "—", -400.0, "—", "تسویه شده" },
                new[] { r[3, 1], r[6, 1], r[7, 1], r[8, 1], r[9, 1], r[10, 1] });
        }

        // Sales 1405/09/05 2000, 1405/08/10 3000, 1405/07/10 3000; report date 1405/09/20 (2026-12-11).
        private static object Dso(double receivable, object calendar, params object[] extra)
        {
            var dates = Col(new object[3 + extra.Length / 2]);
            var amounts = Col(new object[3 + extra.Length / 2]);
            object[] d = { "1405/09/05", "1405/08/10", "1405/07/10" }, a = { 2000.0, 3000.0, 3000.0 };
            for (int i = 0; i < dates.Length; i++)
            {
                dates[i, 0] = i < 3 ? d[i] : extra[2 * (i - 3)];
                amounts[i, 0] = i < 3 ? a[i] : extra[2 * (i - 3) + 1];
            }
            return AccountingUdfs.J_DSO(dates, amounts, receivable, "1405/09/20", calendar);
        }

        [Theory]
        [InlineData(8000, 80.0)]   // covered exactly by the earliest month
        [InlineData(8001, ExcelError.ExcelErrorNA)]   // the sales run out before the receivable is covered
        [InlineData(0, 0.0)]
        public void J_DSO_EndsInTheMonthThatCoversTheReceivable(double receivable, object expected)
        {
            Assert.Equal(expected, Dso(receivable, M));
        }

        [Fact]
        public void J_DSO_NetsReturnsInTheirMonthAndSkipsLaterSalesAndBlankCells()
        {
            // Azar nets to 1500, so Aban covers 2500: 20 + 30 × 2500/3000 = 45.
            Assert.Equal(45.0, Dso(4000, M, "1405/09/12", -500.0, "1405/09/25", 9000.0,
                E, E, "", 1.0, "1405/09/01", ExcelError.ExcelErrorNA));
        }

        [Fact]
        public void J_DSO_GregorianMonths()
        {
            // 11 days of December 2026 without sales, then November's 5000 covers 30 × 4000/5000.
            Assert.Equal(35.0, Dso(4000, 1.0));
        }

        [Fact]
        public void J_DSO_SizeMismatchIsRefAndNoRowsIsNA()
        {
            Assert.Equal(ExcelError.ExcelErrorRef, AccountingUdfs.J_DSO(Col(45000.0, 45001.0), Col(1.0), 1.0, 45002.0, M));
            Assert.Equal(ExcelError.ExcelErrorNA, AccountingUdfs.J_DSO(Col(E, E), Col(E, E), 1.0, 45002.0, M));
        }
    }
}
