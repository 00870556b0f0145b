/*
 * Tests for the engines behind the ribbon tools: Reconciler (amount reading and one-to-one
 * matching), SubsetSum (combinations of amounts that reach a target) and JalaliGrouping (the
 * Jalali period columns of the pivot tool); then, on the Excel stand-in, the tools' own code for
 * each job group that needs no dialog: the formula rewriting of FormulaTools, the number-format
 * toggle, swap, the calendar tables and the function sheet. Their message boxes are answered OK
 * and their texts kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ExcelDna.Integration;
using TaldaLor.AddIn;
using TaldaLor.AddIn.Tools;
using TaldaLor.Core;
using Xunit;
using static TaldaLor.Tests.TestKit;

namespace TaldaLor.Tests
{
    /// <summary>
    /// These tests exercise pure logic and need no Excel application, so they sit in no collection
    /// and may run in parallel.
    /// </summary>
    public class ToolsLogicTests
    {
        // ---------------------------------------------------------------- Reconciler

        [Theory]
        [InlineData("12,500,000", "12500000")]
        [InlineData("۱۲٬۵۰۰٬۰۰۰", "12500000")]
        [InlineData("۱۲٫۵", "12.5")]
        [InlineData(" -1,000 ", "-1000")]
        [InlineData(1234.5, "1234.5")]
        [InlineData("", null)]
        [InlineData("   ", null)]
        [InlineData(null, null)]
        [InlineData("abc", null)]
        [InlineData("1403/05/12", null)]
        [InlineData(true, null)]
        [InlineData(-2146826281, null)]   // a COM error code as Excel hands it over
        [InlineData(double.NaN, null)]
        public void Amount_ReadsNumbersAndDigitTextAndGivesNullOtherwise(object? value, string? expected)
        {
            // The expected text is parsed with the invariant culture, so "12.5" means twelve and a
            // half on any machine. Persian digits with their own group and decimal separators read
            // like Latin ones. A date text, a bool, NaN and an Int32 of the kind Excel passes for
            // an error all give null.
            Assert.Equal(expected == null ? (decimal?)null : decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture),
                Reconciler.Amount(value));
        }

        /// <summary>
        /// Every item's Date is D0 plus its day offset, so the day numbers in the tests are Jalali
        /// days of Mordad minus one.
        /// </summary>
        private static readonly DateTime D0 = new DateTime(2024, 7, 22);   // 1403/05/01

        /// <summary>
        /// A null day leaves Date null, which counts as undated when the match checks dates.
        /// </summary>
        private static RecItem It(int index, decimal amount, int? day = null, string text = null)
            => new RecItem { Index = index, Amount = amount, Date = day == null ? (DateTime?)null : D0.AddDays(day.Value), Text = text };

        /// <summary>
        /// Renders each matched pair as "A-B" by row index, in the order Matched holds them.
        /// </summary>
        private static string Pairs(RecResult r) => string.Join(" ", r.Matched.Select(p => p.A.Index + "-" + p.B.Index));
        private static string Idx(List<RecItem> l) => string.Join(",", l.Select(x => x.Index));

        // Bank rows (1403/05/01 1,000,000), (05/03 −5,000), (05/10 250,000); books rows
        // (05/02 1,000,000), (05/20 250,000); the date window decides whether 250,000 pairs.
        [Theory]
        [InlineData(3, "2-2", "3,4", "3")]
        [InlineData(10, "2-2 4-3", "3", "")]
        public void Match_BankAgainstBooks_DateWindowDecides(int days, string matched, string onlyA, string onlyB)
        {
            // With a 3-day window, bank 2 (day 0) pairs with book 2 (day 1), but the 250,000 items
            // are 10 days apart. That leaves bank 3 and 4, summing to 245,000, and book 3. With 10
            // days the gap of exactly 10 still pairs, so the window is inclusive and only −5,000
            // stays over.
            var bank = new List<RecItem> { It(2, 1000000, 0, "واریز"), It(3, -5000, 2, "کارمزد"), It(4, 250000, 9, "چک") };
            var books = new List<RecItem> { It(2, 1000000, 1, "دریافت"), It(3, 250000, 19, "چک") };
            var r = Reconciler.Match(bank, books, new RecOptions { Sign = SignMode.Same, UseDate = true, DateToleranceDays = days });
            Assert.Equal(matched, Pairs(r));
            Assert.Equal(onlyA, Idx(r.OnlyA));
            Assert.Equal(onlyB, Idx(r.OnlyB));
            Assert.Equal(days == 3 ? 245000m : -5000m, r.OnlyA.Sum(x => x.Amount));
        }

        [Theory]
        [InlineData(500, 500, 0 /*Same*/, 0, true)]
        [InlineData(500, -500, 0 /*Same*/, 0, false)]
        [InlineData(500, -500, 1 /*Opposite*/, 0, true)]
        [InlineData(500, 500, 1 /*Opposite*/, 0, false)]
        [InlineData(-500, 500, 2 /*Ignore*/, 0, true)]
        [InlineData(1000, 1004, 0 /*Same*/, 5, true)]
        [InlineData(1000, 1004, 0 /*Same*/, 3, false)]
        [InlineData(1000, -1004, 1 /*Opposite*/, 5, true)]
        [InlineData(-1000, 996, 2 /*Ignore*/, 4, true)]
        public void Match_SignRuleAndTolerance(int a, int b, int sign, int tol, bool pairs)
        {
            // Opposite compares magnitudes, so 1000 and −1004 differ by 4, within a tolerance of
            // 5. Under Ignore, −1000 and 996 differ by exactly 4 and still pair with a tolerance
            // of 4, so the amount tolerance is inclusive.
            var r = Reconciler.Match(new List<RecItem> { It(2, a) }, new List<RecItem> { It(2, b) },
                new RecOptions { Sign = (SignMode)sign, AmountTolerance = tol });
            Assert.Equal(pairs ? 1 : 0, r.Matched.Count);
            Assert.Equal(pairs ? 0 : 1, r.OnlyA.Count);
            Assert.Equal(pairs ? 0 : 1, r.OnlyB.Count);
        }

        [Fact]
        public void Match_IsOneToOneAndTakesTheNearestFirst()
        {
            // Two equal bank amounts, one book entry: the one nearer in date gets it.
            var r = Reconciler.Match(new List<RecItem> { It(2, 100, 0), It(3, 100, 5) }, new List<RecItem> { It(2, 100, 4) },
                new RecOptions { UseDate = true, DateToleranceDays = 10 });
            // Bank 2 is 4 days from the book entry and bank 3 only 1 day, so bank 3 takes it.
            Assert.Equal("3-2", Pairs(r));
            Assert.Equal("2", Idx(r.OnlyA));
            // Without dates and with a tolerance, the closer amount wins; the other stays over.
            r = Reconciler.Match(new List<RecItem> { It(2, 100) }, new List<RecItem> { It(2, 103), It(3, 101) },
                new RecOptions { AmountTolerance = 5 });
            // 101 is 1 away from 100 and 103 is 3 away; both are within the tolerance of 5, but
            // the nearer one is taken.
            Assert.Equal("2-3", Pairs(r));
            Assert.Equal("2", Idx(r.OnlyB));
        }

        [Fact]
        public void Match_NothingMatched_KeepsInputOrderAndSkipsUndatedRowsWhenDatesCount()
        {
            var a = new List<RecItem> { It(4, 30, 0), It(2, 10, 0), It(3, 20, null) };
            var b = new List<RecItem> { It(3, 99, 0), It(2, 20, 0) };
            // The only equal amounts are the two 20s, and the 20 on side A is undated. With dates
            // counted it cannot pair even with a 365-day window, and both leftover lists keep
            // their input order rather than sorting by index.
            var r = Reconciler.Match(a, b, new RecOptions { UseDate = true, DateToleranceDays = 365 });
            Assert.Empty(r.Matched);
            Assert.Equal("4,2,3", Idx(r.OnlyA));
            Assert.Equal("3,2", Idx(r.OnlyB));
            // Dates not checked: the undated 20 pairs.
            Assert.Equal("3-2", Pairs(Reconciler.Match(a, b, new RecOptions())));
            // An empty first list gives no matches, not an error.
            Assert.Empty(Reconciler.Match(new List<RecItem>(), b, new RecOptions()).Matched);
        }

        // ---------------------------------------------------------------- SubsetSum

        private static List<decimal> V(string csv) => csv.Split(',').Select(s => decimal.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        /// <summary>
        /// Each combination is shown as its item indices joined by commas; combinations are
        /// separated by "|".
        /// </summary>
        private static string Combos(SubsetSumResult r) => string.Join("|", r.Combinations.Select(c => string.Join(",", c)));

        /// <summary>
        /// For 100,250,400,150,50 with target 400, the matches are 400 alone (index 2), 250+150
        /// (indices 1,3) and 100+250+50 (indices 0,1,4). With 10,21,33 and a tolerance of 1, both
        /// 33 and 31 reach 32. Equal values at different indices count as separate combinations. A
        /// maxItems of 0 sets no item cap in these rows.
        /// </summary>
        [Theory]
        // Fewest items first; indices ascending inside a combination.
        [InlineData("100,250,400,150,50", "400", "0", 0, 50, "2|1,3|0,1,4", true)]
        [InlineData("100,250,400,150,50", "1", "0", 0, 50, "", true)]
        [InlineData("10,21,33", "32", "1", 0, 50, "2|0,1", true)]
        [InlineData("10,21,33", "32", "0", 0, 50, "", true)]
        [InlineData("-50,100,30", "50", "0", 0, 50, "0,1", true)]
        [InlineData("100,100,50,50", "100", "0", 0, 50, "0|1|2,3", true)]
        // caps: at most 2 items; at most 2 results (a third exists, so not complete); exactly 3.
        [InlineData("100,250,400,150,50", "400", "0", 2, 50, "2|1,3", true)]
        [InlineData("100,250,400,150,50", "400", "0", 0, 2, "2|1,3", false)]
        [InlineData("100,250,400,150,50", "400", "0", 0, 3, "2|1,3|0,1,4", true)]
        public void Find_EveryCombinationWithinToleranceAndCaps(string values, string target, string tol, int maxItems, int maxResults, string expected, bool complete)
        {
            // The arguments come in the order values, target, tolerance, maxResults, maxItems,
            // time limit, token.
            var r = SubsetSum.Find(V(values), decimal.Parse(target), decimal.Parse(tol), maxResults, maxItems, TimeSpan.FromSeconds(10), CancellationToken.None);
            Assert.Equal(expected, Combos(r));
            Assert.Equal(complete, r.Complete);
        }

        [Fact]
        public void Find_StopsOnTheTimeLimitAndOnCancellation()
        {
            // Even amounts never reach an odd target, so only the limits end this search.
            var values = Enumerable.Range(1, 60).Select(i => (decimal)(2 * i)).ToList();
            var sw = Stopwatch.StartNew();
            // The values are 2..120, all even, so no sum reaches the odd 1001, and only the 300 ms
            // limit can end the search. Complete is false and the result list is empty.
            var r = SubsetSum.Find(values, 1001, 0, 50, 0, TimeSpan.FromMilliseconds(300), CancellationToken.None);
            Assert.False(r.Complete);
            Assert.Empty(r.Combinations);
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5));

            using (var cts = new CancellationTokenSource())
            {
                // The time limit is 5 minutes here, so returning within 5 seconds shows that
                // cancellation alone stopped the search.
                cts.CancelAfter(200);
                sw.Restart();
                r = SubsetSum.Find(values, 1001, 0, 50, 0, TimeSpan.FromMinutes(5), cts.Token);
                Assert.False(r.Complete);
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5));
            }
        }

        // ---------------------------------------------------------------- JalaliGrouping

        [Theory]
        [InlineData(2024, 3, 20, 1403, "1-بهار", "01-فروردین")]
        [InlineData(2024, 7, 22, 1403, "2-تابستان", "05-مرداد")]
        [InlineData(2024, 10, 22, 1403, "3-پاییز", "08-آبان")]
        [InlineData(2025, 3, 20, 1403, "4-زمستان", "12-اسفند")]
        [InlineData(2025, 3, 21, 1404, "1-بهار", "01-فروردین")]
        public void Grouping_YearSeasonMonth(int y, int m, int d, int jy, string season, string month)
        {
            // The year comes back as a double. The season and month are text with numeric
            // prefixes. 20 March 2025 is still Esfand 1403 and 21 March 2025 starts 1404, so the
            // data give 1403 a 366th day.
            Assert.Equal(new object[] { (double)jy, season, month }, JalaliGrouping.Values(new DateTime(y, m, d)));
        }

        [Fact]
        public void Grouping_TextValuesSortInCalendarOrder()
        {
            // A pivot sorts text alphabetically: the twelve months (and four seasons) of a year
            // must come out in calendar order.
            var days = Enumerable.Range(0, 365).Select(i => new DateTime(2024, 3, 20).AddDays(i)).ToList();
            var months = days.Select(d => (string)JalaliGrouping.Values(d)[2]).Distinct().ToList();
            var seasons = days.Select(d => (string)JalaliGrouping.Values(d)[1]).Distinct().ToList();
            Assert.Equal(12, months.Count);
            // The zero-padded prefixes "01-" to "12-" make ordinal and culture sorting both match
            // calendar order. Without the padding, "10-" would sort before "2-".
            Assert.Equal(months, months.OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal(months, months.OrderBy(s => s, StringComparer.CurrentCulture));
            Assert.Equal(4, seasons.Count);
            Assert.Equal(seasons, seasons.OrderBy(s => s, StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Excel tool tests share the static ExcelDnaUtil.Application, the macro queue and
    /// Application.OpenForms, which the dialog timer scans. Running them alone keeps one test's
    /// windows and workbook away from another's.
    /// </summary>
    [CollectionDefinition("ExcelTools", DisableParallelization = true)]
    public class ExcelToolsCollection { }

    [Collection("ExcelTools")]
    public class ToolsOnExcelTests
    {
        /// <summary>Runs act, pressing OK on every modal window it opens; returns the windows' texts.</summary>
        static List<string> Answering(Action act)
        {
            var seen = new List<string>();
            // The timer ticks on this thread's message loop, which a modal dialog keeps pumping.
            // It therefore fires while act is blocked inside the dialog.
            var t = new System.Windows.Forms.Timer { Interval = 30 };
            t.Tick += delegate
            {
                // ToList snapshots the forms first, because setting DialogResult closes a modal
                // form and changes OpenForms during the loop.
                foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(x => x.Visible && x.Modal).ToList())
                {
                    seen.Add(TextOf(f));
                    f.DialogResult = System.Windows.Forms.DialogResult.OK;
                }
            };
            t.Start();
            // The timer is disposed even if act throws, so it cannot answer windows in a later
            // test.
            try { act(); } finally { t.Dispose(); }
            return seen;
        }

        // One formula in A3 (A1 = 10, A2 = 0), selected alone; each tool rewrites it or keeps it.
        [Theory]
        [InlineData("err0", "=A1/A2", "=IFERROR(A1/A2,\"\")")]
        [InlineData("err1", "=A1/A2", "=IFERROR(A1/A2,0)")]
        [InlineData("err2", "=A1/A2", "=IFNA(A1/A2,\"\")")]
        [InlineData("err0", "=iferror(A1/A2,1)", null)]
        [InlineData("err1", "=IFNA(A1/A2,1)", null)]
        [InlineData("ref1", "=A1+A2", "=$A$1+$A$2")]
        [InlineData("ref2", "=A1+$A2", "=A$1+A$2")]
        [InlineData("ref3", "=A1+A$2", "=$A1+$A2")]
        [InlineData("ref4", "=$A$1+A$2", "=A1+A2")]
        [InlineData("ref1", "=$A$1", null)]
        [InlineData("roundK", "=A1*1.5", "=ROUND(A1*1.5,-3)")]
        [InlineData("round2", "=A1/3", "=ROUND(A1/3,2)")]
        [InlineData("round2", "=ROUND(A1/3,0)", null)]
        [InlineData("div10", "=A1*2", "=(A1*2)/10")]
        [InlineData("mul1000", "=A1+A2", "=(A1+A2)*1000")]
        [InlineData("pct15", "=A1*2", "=(A1*2)*(1+15%)")]
        [InlineData("pct-10", "=A1", "=(A1)*(1+-10%)")]
        [InlineData("zero", "=A1-A2", "=LET(_st,A1-A2,IF(_st=0,\"\",_st))")]
        [InlineData("zero", "=LET(_st,A1-A2,IF(_st=0,\"\",_st))", null)]
        [InlineData("zero", "=IF((A1-A2)=0,\"\",A1-A2)", null)]
        public void FormulaTools_RewriteTheSelectedFormula(string tool, string formula, string? expected)
        {
            var app = NewExcel();
            app.Range("A1").Value2 = 10.0;
            // A2 is zero, so A1/A2 is a division by zero and gives the error wrappers something to
            // catch.
            app.Range("A2").Value2 = 0.0;
            app.Range("A3").Formula = formula;
            app.Range("A3").Select();
            var msgs = Answering(Run(tool));
            // A null expected means the tool must leave the formula as it was. Examples: an
            // existing iferror in lower case, a ROUND already present, and both LET and
            // IF(...=0,"",...) forms for zero.
            Assert.Equal(expected ?? formula, app.Range("A3").Formula);
            Assert.Equal(10.0, app.Range("A1").Value2);
            // Exactly one message box must appear; its text is split into lines.
            var lines = Assert.Single(msgs).Split('\n');
            // The first line ends with the count of changed cells, 0 or 1 here.
            Assert.EndsWith(": " + (expected == null ? 0 : 1) + " سلول تغییر کرد.", lines[0]);
            Assert.Equal(expected == null ? 3 : 2, lines.Length);   // the "kept" line only when kept
        }

        // ref0: each result stays as a constant, an error as that error and not as its Int32 code.
        [Fact]
        public void FormulaTools_ToValues_KeepsResultsAndErrors()
        {
            var app = NewExcel();
            // Results makes the formula engine give #DIV/0! for any formula with "/" and 20 for
            // the rest, so ref0 has both an error and a number to freeze.
            app.Engine = new Results();
            app.Range("A3").Formula = "=A1/A2";
            app.Range("A4").Formula = "=A1*2";
            app.Range("A3:A4").Select();
            Answering(Run("ref0"));
            // A3 must show the error text, not -2146826281 as an Int32. HasFormula on the range is
            // false once both cells hold constants.
            Assert.Equal(("#DIV/0!", "20", false), (app.Range("A3").Text, app.Range("A4").Text, app.Range("A3:A4").HasFormula));
        }

        sealed class Results : ExcelStandIn.IFormulaEngine
        {
            /// <summary>
            /// Always reports success, so every formula gets a value.
            /// </summary>
            public bool TryEvaluate(ExcelStandIn.Worksheet s, int r, int c, string f, out object v) { v = f.Contains("/") ? ExcelError.ExcelErrorDiv0 : (object)20.0; return true; }
        }

        static Action Run(string tool)
        {
            switch (tool)
            {
                case "err0": return () => FormulaTools.WrapError(0);
                case "err1": return () => FormulaTools.WrapError(1);
                case "err2": return () => FormulaTools.WrapError(2);
                case "ref0": return () => FormulaTools.References(0);
                case "ref1": return () => FormulaTools.References(1);
                case "ref2": return () => FormulaTools.References(2);
                case "ref3": return () => FormulaTools.References(3);
                case "ref4": return () => FormulaTools.References(4);
                case "roundK": return () => FormulaTools.Round(-3);
                case "round0": return () => FormulaTools.Round(0);
                case "round2": return () => FormulaTools.Round(2);
                case "div10": return () => FormulaTools.Arithmetic("/", 10, "ریال به تومان");
                case "div0": return () => FormulaTools.Arithmetic("/", 0, "تقسیم");
                case "mul1000": return () => FormulaTools.Arithmetic("*", 1000, "ضرب در ۱۰۰۰");
                case "pct15": return () => FormulaTools.Arithmetic("%", 15, "درصد تغییر");
                case "pct-10": return () => FormulaTools.Arithmetic("%", -10, "درصد تغییر");
                // Any other name, including "zero", maps to ZeroToBlank.
                default: return FormulaTools.ZeroToBlank;
            }
        }

        // Constants: rounding away from zero (kept when already round), to thousands; arithmetic.
        [Theory]
        [InlineData("round0", 2.5, 3.0)]
        [InlineData("round0", -2.5, -3.0)]
        [InlineData("round0", 7.0, 7.0)]
        [InlineData("roundK", 1234567.0, 1235000.0)]
        [InlineData("roundK", -1500.0, -2000.0)]
        [InlineData("div10", 1000.0, 100.0)]
        [InlineData("pct-10", 200.0, 180.0)]
        [InlineData("div0", 200.0, 200.0)]
        public void FormulaTools_ChangeNumericConstants(string tool, double value, double expected)
        {
            var app = NewExcel();
            app.Range("B1").Value2 = value;
            app.Range("B2").Value2 = "text";
            app.Range("B1:B2").Select();
            var msgs = Answering(Run(tool));
            // Rounding goes away from zero: 2.5 → 3, −2.5 → −3, −1500 → −2000 at thousands. pct−10
            // gives 200 × 0.9 = 180. div0 leaves 200 untouched.
            Assert.Equal(expected, (double)app.Range("B1").Value2, 9);
            // Text constants are skipped by every tool.
            Assert.Equal("text", app.Range("B2").Value2);
            string first = Assert.Single(msgs).Split('\n')[0];
            // Dividing by zero is refused with a message instead of changing cells.
            if (tool == "div0") Assert.Equal("تقسیم بر صفر ممکن نیست.", first);
            else Assert.EndsWith(": " + (value == expected ? 0 : 1) + " سلول تغییر کرد.", first);
        }

        // The conversions touch the selection only, a lone selected cell too.
        [Fact]
        public void TextToDateAndBack_ConvertOnlyTheSelectedCells()
        {
            var app = NewExcel();
            app.Range("A1").Value2 = "1403/05/12";
            app.Range("A5").Value2 = "1403/05/13";
            app.Range("A1").Select();
            // The conversion is queued, so RunMacros applies it. A1 alone is selected, so only A1
            // becomes 45506 and A5 keeps its text.
            Answering(() => { SelectionTools.TextToDate(); RunMacros(); });
            Assert.Equal((45506.0, "1403/05/13"), (app.Range("A1").Value2, app.Range("A5").Value2));
            app.Range("A1:A5").Select();
            Answering(() => { SelectionTools.DateToText(); RunMacros(); });
            Assert.Equal("1403/05/12", app.Range("A1").Value2);
        }

        [Fact]
        public void FormulaTools_WithoutFormulasInTheSelection_OnlyTellsSo()
        {
            var app = NewExcel();
            app.Range("A1").Value2 = 5.0;
            app.Range("A2").Value2 = "x";
            app.Range("A1:A2").Select();
            // A number and a text with no formula give only the message, with no change.
            Assert.Equal(new[] { "در محدودهٔ انتخاب‌شده فرمولی نیست." }, Answering(() => FormulaTools.WrapError(1)));
            app.Range("A2").Select();
            // Round also accepts numeric constants, so its message names both formulas and
            // numbers. Only the text cell is selected here.
            Assert.Equal(new[] { "در محدودهٔ انتخاب‌شده فرمول یا عددی نیست." }, Answering(() => FormulaTools.Round(0)));
            Assert.Equal(5.0, app.Range("A1").Value2);
        }

        // A format is set; the same format again goes back to #,##0.
        [Fact]
        public void SetFormat_TogglesBackToThousands()
        {
            var app = NewExcel();
            app.Range("B2:B3").Value2 = 1234567.0;
            app.Range("B2:B3").Select();
            FormulaTools.SetFormat(FormulaTools.Thousands);
            Assert.Equal(FormulaTools.Thousands, app.Range("B2:B3").NumberFormat);
            // Applying the same format a second time returns the cells to #,##0 rather than
            // leaving them as they were.
            FormulaTools.SetFormat(FormulaTools.Thousands);
            Assert.Equal("#,##0", app.Range("B3").NumberFormat);
            // Index 8 of the format list is 0.0%, as the assertion pins.
            FormulaTools.ApplyFormat(8);
            Assert.Equal("0.0%", app.Range("B2").NumberFormat);
        }

        // Two equal areas swap formulas (unshifted) and their uniform formats.
        [Fact]
        public void Swap_ExchangesTwoAreas()
        {
            var app = NewExcel();
            app.Range("A1").Value2 = 1.0;
            app.Range("A2").Formula = "=A1*2";
            app.Range("A1:A2").NumberFormat = "0.00";
            app.Range("C1").Value2 = "x";
            app.Range("C2").Value2 = 5.0;
            app.Range("A1:A2,C1:C2").Select();
            FormulaTools.Swap();
            Assert.Equal("x", app.Range("A1").Value2);
            Assert.Equal(5.0, app.Range("A2").Value2);
            Assert.Equal(1.0, app.Range("C1").Value2);
            // The formula moves as typed, so C2 still refers to A1 and is not shifted to C1. The
            // formats move too: A gets C's General and C gets 0.00.
            Assert.Equal("=A1*2", app.Range("C2").Formula);
            Assert.Equal("General", app.Range("A1:A2").NumberFormat);
            Assert.Equal("0.00", app.Range("C1:C2").NumberFormat);
            // A 2-row area and a 3-row area differ in size, so Swap only shows a message.
            app.Range("A1:A2,C1:C3").Select();
            Assert.Equal(new[] { "دو محدوده باید هم‌اندازه باشند." }, Answering(FormulaTools.Swap));
        }

        [Fact]
        public void WriteFunctionSheet_AddsTheHelpSheet()
        {
            var app = NewExcel();
            SelectionTools.WriteFunctionSheet();
            // The sheet is written through a queued macro, so it exists only after RunMacros.
            RunMacros();
            Assert.Equal("راهنمای توابع TaldaLor", app.ActiveSheet.Name);
            // One header row plus one row for each catalogue item.
            Assert.Equal(FunctionCatalog.Items.Length + 1, app.ActiveSheet.UsedRange.Rows.Count);
            Assert.Equal(FunctionCatalog.Header[0], app.Range("A1").Value2);
        }
    }
}
