/*
 * Tests for the ribbon tools that build or change whole sheets and files, run on the Excel
 * stand-in through the tools' own code: the calendar tables, reconciliation, subset sum, the loan
 * table and formula, the Jalali columns and pivot, smart date, the table of contents, merging sheets, export,
 * breaking links and slimming. Their dialogs, input boxes and message boxes are real WinForms
 * windows; Drive answers them in turn, as the person in front of Excel would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ExcelStandIn;
using TaldaLor.AddIn.Tools;
using Xunit;
using static TaldaLor.Tests.TestKit;

namespace TaldaLor.Tests
{
    /// <summary>
    /// Each test builds a fresh workbook with NewExcel, fills cells, calls a tool's entry point and
    /// checks the result. Drive answers the tool's modal windows from a timer on the same thread
    /// and returns every window's text. Lines turns blocks of cells into pipe-joined row strings so
    /// whole tables can be compared at once. The "ExcelTools" collection keeps xunit from running
    /// these tests in parallel with others in that collection, because they share
    /// Application.OpenForms and the static guards map.
    /// </summary>
    [Collection("ExcelTools")]
    public class WorkbookToolsTests
    {
        // ---------------------------------------------------------------- helpers
        /// <summary>The visible input fields in the order the host's `answer` numbers them.</summary>
        static List<Control> Inputs(Form f) => All(f).Where(c => c.Visible && (c is TextBoxBase || c is ComboBox || c is NumericUpDown
                                                   || c is CheckBox || c is RadioButton || c is ListBox)).ToList();

        /// <summary>
        /// The "&amp;" mnemonic markers are stripped and the text is trimmed before comparing.
        /// First throws when no visible button matches, so a renamed or hidden button fails the
        /// test at once.
        /// </summary>
        static Button Button(Form f, string text) => All(f).OfType<Button>().First(b => b.Visible && b.Text.Replace("&", "").Trim() == text);
        /// <summary>
        /// The button is looked up when the answer runs, not when the test builds it, so it can
        /// name a button on a form that does not exist yet.
        /// </summary>
        static Action<Form> Press(string text) => f => Button(f, text).PerformClick();
        /// <summary>
        /// Setting DialogResult on a form shown with ShowDialog ends the dialog with that result.
        /// </summary>
        static readonly Action<Form> Ok = f => f.DialogResult = DialogResult.OK;
        static readonly Action<Form> Cancel = f => f.DialogResult = DialogResult.Cancel;

        /// <summary>An answer Drive gives only once ready says the window is ready for it.</summary>
        static Action<Form> When(Func<Form, bool> ready, Action<Form> then) { guards[then] = ready; return then; }
        /// <summary>
        /// The map is keyed by delegate reference. When stores the same instance it returns, so
        /// Drive finds the guard with Peek, and answers without a guard are never held back.
        /// </summary>
        static readonly Dictionary<Action<Form>, Func<Form, bool>> guards = new Dictionary<Action<Form>, Func<Form, bool>>();

        /// <summary>Runs act, giving each answer to the newest open modal window in turn (a window that stays open
        /// gets the next one a moment later); a window left without an answer is cancelled. Returns the windows' texts.</summary>
        static List<string> Drive(Action act, params Action<Form>[] answers)
        {
            // Each modal window's text is recorded once, in the order it was first seen.
            var texts = new List<string>();
            // HashSet.Add returns false for a form already recorded, which is how only new windows
            // reach texts.
            var seen = new HashSet<Form>();
            var queue = new Queue<Action<Form>>(answers);
            // MinValue makes the 300 ms gap already elapsed, so the first window is answered on
            // the first tick that sees it.
            var last = DateTime.MinValue;
            // This is the WinForms timer, because only System.Windows.Forms is imported. It ticks
            // on the message loop that ShowDialog pumps inside act, so answers arrive while the
            // tool is blocked in its dialog.
            var t = new Timer { Interval = 40 };
            t.Tick += delegate
            {
                // The name is fully qualified because ExcelStandIn also defines Application. The
                // last visible modal form in OpenForms is taken as the newest one.
                var open = System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToList();
                foreach (var f in open.Where(seen.Add)) texts.Add(TextOf(f));
                var top = open.LastOrDefault();
                // The 300 ms pause after each answer lets a window that stays open update, and
                // lets a newly opened window appear, before the next answer is given.
                if (top == null || (DateTime.Now - last).TotalMilliseconds < 300) return;
                // If the next answer is guarded and its guard says the top window is not ready,
                // the answer stays queued and the check repeats on a later tick.
                if (queue.Count > 0 && guards.TryGetValue(queue.Peek(), out var ready) && !ready(top)) return;
                last = DateTime.Now;
                // Once the queue is empty, any further window gets Cancel, so a tool that shows
                // more windows than expected still returns.
                var a = queue.Count > 0 ? queue.Dequeue() : Cancel;
                // BeginInvoke posts the answer to the window instead of running it inside Tick. A
                // click that opens another modal window then does not block the timer.
                top.BeginInvoke((Action)(() => a(top)));
            };
            t.Start();
            // The timer is disposed in finally, so it stops even when act throws.
            try { OnThisThread(act); } finally { t.Dispose(); }
            // A leftover answer means the tool showed fewer windows than the test expected.
            Assert.Empty(queue);
            return texts;
        }

        /// <summary>Each row of the block as its cells' texts joined by "|".</summary>
        static string[] Lines(Worksheet ws, string address)
        {
            // Value2 of a multi-cell range comes back as a 1-based object[,], which is why both
            // index ranges start at 1.
            var v = ws.Range(address).Value2 as object[,];
            return Enumerable.Range(1, v.GetLength(0))
                .Select(r => string.Join("|", Enumerable.Range(1, v.GetLength(1)).Select(c => Values.Text(v[r, c])))).ToArray();
        }

        static Worksheet Sheet(ExcelStandIn.Application app, string name) => app.ActiveWorkbook.Worksheets[name];

        static void Fill(Worksheet ws, string address, object[,] values) => ws.Range(address).Value2 = values;

        // ---------------------------------------------------------------- calendar tables
        [Fact]
        public void CalendarTables_BuildEachTableOnItsOwnSheet()
        {
            var app = NewExcel();
            // Leap year 1403 has 366 days, so with the header the table spans rows 1 to 367.
            CalendarTables.Build(CalendarTableKind.DateTable, 1403, 1403, false);
            var ws = app.ActiveSheet;
            Assert.Equal("جدول تقویم 1403", ws.Name);
            Assert.True(ws.DisplayRightToLeft);
            var lo = ws.ListObjects[1];
            Assert.Equal(("JalaliCalendar", "$A$1:$P$367", "TableStyleMedium2"), (lo.Name, lo.Range.Address, (string)lo.TableStyle));
            Assert.Equal("45371|1403/01/01|1403|1|فروردین|1|بهار|1403-01|5|چهارشنبه|1|1|عید نوروز|0|0|", Lines(ws, "A2:P2")[0]);
            Assert.Equal("yyyy-mm-dd", ws.Range("A2:A367").NumberFormat);
            // The panes are frozen below the header row, with no frozen columns.
            Assert.Equal((1, 0, true), (app.ActiveWindow.SplitRow, app.ActiveWindow.SplitColumn, app.ActiveWindow.FreezePanes));
            Assert.Equal("$A$1", app.Selection.Address);

            CalendarTables.Build(CalendarTableKind.Monthly, 1403, 1403, false);
            ws = app.ActiveSheet;
            lo = ws.ListObjects[1];
            // Twelve month rows plus the header and a totals row give rows 1 to 14, with the
            // totals label in A14.
            Assert.Equal(("روز کاری 1403", "WorkDays", "$A$1:$K$14"), (ws.Name, lo.Name, lo.Range.Address));
            Assert.Equal("جمع", ws.Range("A14").Value2);
            // SUBTOTAL function 109 sums only the visible rows of each table column.
            Assert.Equal(new[] { "=SUBTOTAL(109,WorkDays[کل روزها])", "=SUBTOTAL(109,WorkDays[روز کاری])" },
                new[] { ws.Range("F14").Formula, ws.Range("I14").Formula });
            // Esfand runs from serial 45707 to 45736, which is 30 days, and 30 = 4 + 1 + 25 across
            // the three day-count columns.
            Assert.Equal("1403|12|اسفند|45707|45736|30|4|1|25|1403/12/01|1403/12/30", Lines(ws, "A13:K13")[0]);

            // The holiday table is built twice, so the second build must pick a free sheet name
            // and a free table name.
            CalendarTables.Build(CalendarTableKind.Holidays, 1403, 1403, false);
            CalendarTables.Build(CalendarTableKind.Holidays, 1403, 1403, false);
            ws = app.ActiveSheet;
            Assert.Equal(("تعطیلات 1403 2", "Holidays2"), (ws.Name, ws.ListObjects[1].Name));   // a second table gets free names
            Assert.Equal("45373|1403/01/03|جمعه|عید نوروز|رسمی|بله", Lines(ws, "A4:F4")[0]);
            Assert.Equal(Xl.CalculationAutomatic, Convert.ToInt32(app.Calculation));   // calculation restored
        }

        [Fact]
        public void CalendarTables_RefuseMoreThanTenYears()
        {
            var app = NewExcel();
            // years(to) sets the first numeric field to 1403 and the third to the end year, then
            // presses build.
            Action<Form> years(int to) => f => { var i = Inputs(f); ((NumericUpDown)i[0]).Value = 1403; ((NumericUpDown)i[2]).Value = to; Button(f, "ساخت").PerformClick(); };
            // 1403 to 1413 is eleven years, which is refused. Ok dismisses the message and the
            // next answer asks for 1403 to 1412. texts[1] is the message, because texts[0] is the
            // dialog itself.
            var texts = Drive(() => { CalendarTables.Run(CalendarTableKind.Holidays); RunMacros(); }, years(1413), Ok, years(1412));
            Assert.Equal("حداکثر ۱۰ سال در یک جدول.", texts[1]);
            Assert.Equal("تعطیلات 1403-1412", app.ActiveSheet.Name);
        }

        // A two-year table crosses from leap 1403 (30 Esfand) into 1404; Friday 1403/01/03 is also Nowruz.
        [Fact]
        public void CalendarTables_AcrossALeapYearAndAHolidayOnFriday()
        {
            // The mask is the one WeekendMask gives for a null argument; the test names it fri.
            var fri = TaldaLor.Core.JalaliExcelFunctions.WeekendMask(null);
            var d = CalendarTables.DateTable(1403, 1404, fri);
            // The header row plus 366 days of 1403 and 365 of 1404 gives 732 rows. Because row 0
            // is the header, index r is day r of the span.
            Assert.Equal(1 + 366 + 365, d.GetLength(0));
            // every column but the occasion's name
            string Row(int r) => string.Join("|", Enumerable.Range(0, 16).Where(c => c != 12).Select(c => Values.Text(d[r, c])));
            // The last day of 1403 is in week 53, and the next row starts again at week 1.
            Assert.Equal("45736|1403/12/30|1403|12|اسفند|30|زمستان|1403-12|6|پنجشنبه|53|0|0|1|25", Row(366));
            Assert.Equal("45737|1404/01/01|1404|1|فروردین|1|بهار|1404-01|7|جمعه|1|1|1|0|", Row(367));   // week 1 again
            // Row 731 is the last row and holds 1404/12/29, so 1404 has no 30 Esfand.
            Assert.Equal("1404/12/29", d[731, 1]);
            Assert.Equal("1|1|0|", string.Join("|", new[] { 11, 13, 14, 15 }.Select(c => Values.Text(d[3, c]))));   // 1403/01/03: holiday, weekend, no work

            // Farvardin 1403 has 8 holidays (one on a Friday, counted once); Thursday off adds the Thursdays that are not holidays
            var thu = TaldaLor.Core.JalaliExcelFunctions.WeekendMask(6.0);
            // The same two years are counted under two weekend masks, so only the weekend and work
            // columns should differ.
            var mf = CalendarTables.Monthly(1403, 1404, fri);
            var m = CalendarTables.Monthly(1403, 1404, thu);
            // For Farvardin 1403: 31 days = 4 weekend + 8 holidays + 19 work days. Under the other
            // mask it is 31 = 7 + 8 + 16.
            Assert.Equal(new[] { 31.0, 4, 8, 19 }, new[] { 5, 6, 7, 8 }.Select(c => (double)mf[1, c]));
            Assert.Equal(new[] { 31.0, 7, 8, 16 }, new[] { 5, 6, 7, 8 }.Select(c => (double)m[1, c]));
            // 24 months plus the header row.
            Assert.Equal(25, m.GetLength(0));
            // The month lengths add up to the whole span, 366 + 365.
            Assert.Equal(731.0, Enumerable.Range(1, 24).Sum(r => (double)m[r, 5]));
            Assert.All(Enumerable.Range(1, 24), r => Assert.Equal((double)m[r, 5], (double)m[r, 6] + (double)m[r, 7] + (double)m[r, 8]));
            Assert.Equal("بله", CalendarTables.HolidayList(1403, 1403, thu)[2, 5]);   // 1403/01/02 is a Thursday
        }

        // ---------------------------------------------------------------- reconciliation
        [Fact]
        public void Reconcile_PicksTwoTablesAndReports()
        {
            var app = NewExcel();
            var bank = app.ActiveSheet; bank.Name = "Bank";
            Fill(bank, "A1:C4", new object[,] { { "تاریخ", "شرح", "مبلغ" }, { "1403/05/01", "واریز", 1000000.0 }, { "1403/05/03", "کارمزد", -5000.0 }, { "1403/05/10", "چک", 250000.0 } });
            var books = app.ActiveWorkbook.Worksheets.Add(After: bank); books.Name = "Books";
            Fill(books, "A1:C3", new object[,] { { "تاریخ", "شرح", "مبلغ" }, { "1403/05/02", "دریافت", 1000000.0 }, { "1403/05/20", "چک", 250000.0 } });
            // pick writes a range address into the picker's first input and confirms it.
            Action<Form> pick(string r) => f => { Inputs(f)[0].Text = r; Button(f, "OK").PerformClick(); };
            // The answers go in order: the bank range, the books range, then the button on the
            // main dialog.
            Drive(() => { ReconcileTool.Run(); RunMacros(); }, pick("Bank!A1:C4"), pick("Books!A1:C3"), Press("مغایرت‌گیری"));

            var ws = app.ActiveSheet;
            Assert.Equal("مغایرت", ws.Name);
            var l = Lines(ws, "A1:H17");
            Assert.Equal("گزارش مغایرت|||||||", l[0]);
            // Only the deposit, dated one day apart on the two sheets, is matched. The bank's fee
            // and cheque stay unmatched and add up to -5000 + 250000 = 245000.
            Assert.Equal("تطبیق‌شده|1|فقط در صورت‌حساب بانک|2|جمع|245000||", l[2]);
            // The cheque of 250000 appears on both sheets, dated 1403/05/10 and 1403/05/20, but it
            // is still counted on each side.
            Assert.Equal("||فقط در دفاتر|1|جمع|250000||", l[3]);
            Assert.Equal(new[] { "3|1403/05/03|-5000|کارمزد||||", "4|1403/05/10|250000|چک||||" }, l.Skip(7).Take(2));
            Assert.Equal("3|1403/05/20|250000|چک||||", l[12]);
            // Each matched row pairs a bank row and a books row, with their row numbers first.
            Assert.Equal("2|1403/05/01|1000000|واریز|2|1403/05/02|1000000|دریافت", l[16]);
            int Color(Worksheet s, string a) => Convert.ToInt32(s.Range(a).Interior.Color);
            // Matched and unmatched source rows get different colours on both sheets. The books
            // header A1 keeps 16777215.
            Assert.Equal(new[] { 0xCEEFC6, 0xCEC7FF, 0xCEC7FF, 0xCEEFC6, 0xCEC7FF, 16777215 },
                new[] { Color(bank, "A2:C2"), Color(bank, "A3:C4"), Color(bank, "C4"), Color(books, "A2:C2"), Color(books, "A3:C3"), Color(books, "A1") });
        }

        // ---------------------------------------------------------------- subset sum
        [Fact]
        public void SubsetSum_FindsSelectsColoursAndReports()
        {
            var app = NewExcel();
            var ws = app.ActiveSheet;
            // For a target of 400 the values give three combinations: {400}, {250, 150} and {100,
            // 250, 50}.
            Fill(ws, "A1:A5", new object[,] { { 100.0 }, { 250.0 }, { 400.0 }, { 150.0 }, { 50.0 } });
            ws.Range("A1:A5").Select();
            string selected = null;
            // The colour answer waits until its button is enabled, meaning the search has
            // finished. It records Excel's selection before clicking.
            var texts = Drive(() => SubsetSumTool.Run(),
                f => { Inputs(f)[0].Text = "400"; Button(f, "جستجو").PerformClick(); },
                When(f => Button(f, "رنگ کردن ترکیب").Enabled, f => { selected = app.Selection.Address; Button(f, "رنگ کردن ترکیب").PerformClick(); }),
                Press("گزارش در شیت جدید"));
            Assert.Equal("$A$3", selected);   // the first combination's cells are selected in Excel
            // Only the first combination's cell is coloured. A2, which belongs only to later
            // combinations, stays at 16777215.
            Assert.Equal(13561798, Convert.ToInt32(ws.Range("A3").Interior.Color));
            Assert.Equal(16777215, Convert.ToInt32(ws.Range("A2").Interior.Color));
            // The report sheet is checked only after RunMacros has been called.
            RunMacros();
            Assert.Equal("ترکیب مبالغ", app.ActiveSheet.Name);
            Assert.Equal(new[] { "ترکیب|سلول|مبلغ", "1|Sheet1!A3|400", "|جمع ترکیب 1|400", "2|Sheet1!A2|250", "2|Sheet1!A4|150", "|جمع ترکیب 2|400",
                                 "3|Sheet1!A1|100", "3|Sheet1!A2|250", "3|Sheet1!A5|50", "|جمع ترکیب 3|400" }, Lines(app.ActiveSheet, "A1:C10"));
        }

        // ---------------------------------------------------------------- loan
        [Fact]
        public void Loan_TableOnANewSheetAndLiveFormula()
        {
            var app = NewExcel();
            Action<Form> loan(bool live) => f =>
            {
                var i = Inputs(f);
                // The inputs are 12,000,000, a 12 percent yearly rate, 3 instalments and the first
                // date. The radio button at index 7 asks for a table and the one at index 8 asks
                // for a live formula.
                i[0].Text = "12,000,000"; i[1].Text = "12"; ((NumericUpDown)i[2]).Value = 3; i[4].Text = "1405/01/15";
                ((ComboBox)i[5]).SelectedIndex = 1;   // اصل مساوی، قسط کاهشی
                ((RadioButton)i[live ? 8 : 7]).Checked = true;
                Button(f, "ساخت جدول اقساط").PerformClick();
            };
            Drive(() => { LoanTool.Run(); RunMacros(); }, loan(false));
            var ws = app.ActiveSheet;
            Assert.Equal("اقساط وام", ws.Name);
            // Equal principal is 12,000,000 / 3 = 4,000,000 per instalment. Interest is 1 percent
            // of the balance each month: 120,000, then 80,000, then 40,000, which totals 240,000.
            Assert.Equal(new[] { "مبلغ وام|12000000|نرخ سود سالانه|0.12|تعداد اقساط|3", "روش|اصل مساوی، قسط کاهشی|اولین قسط|1405/01/15|قسط اول|4120000",
                                 "جمع سود|240000|جمع پرداختی|12240000|آخرین قسط|1405/03/15" }, Lines(ws, "A2:F4"));
            Assert.Equal(new[] { "قسط|تاریخ|مبلغ قسط|اصل|سود|مانده", "1|1405/01/15|4120000|4000000|120000|8000000",
                                 "2|1405/02/15|4080000|4000000|80000|4000000", "3|1405/03/15|4040000|4000000|40000|0" }, Lines(ws, "A6:F9"));
            var lo = ws.ListObjects[1];
            // The loan table covers the header, three rows and a totals row.
            Assert.Equal(("$A$6:$F$10", true), (lo.Range.Address, lo.ShowTotals));
            // Only the payment, principal and interest columns get a total.
            Assert.Equal(new object[] { 0, 0, 1, 1, 1, 0 }, Enumerable.Range(1, 6).Select(c => lo.ListColumns[c].TotalsCalculation));
            Assert.Equal("#,##0", ws.Range("C7:F10").NumberFormat);

            var sheet1 = Sheet(app, "Sheet1");
            sheet1.Activate();
            sheet1.Range("C3").Select();
            // In live mode the tool writes a J_LOAN formula into the selected cell instead of
            // adding a sheet, and RunMacros is not called.
            Drive(LoanTool.Run, loan(true));
            Assert.Equal("=J_LOAN(12000000,12,3,\"1405/01/15\",1)", sheet1.Range("C3").Formula);
            Assert.Equal(2, app.ActiveWorkbook.Worksheets.Count);   // no new sheet
        }

        // ---------------------------------------------------------------- Jalali columns and pivot
        [Fact]
        public void JalaliCols_AddsThenReusesColumnsAndRefusesABusyOne()
        {
            var app = NewExcel();
            var ws = app.ActiveSheet;
            Fill(ws, "A1:C4", new object[,] { { "تاریخ", "مبلغ", "شعبه" }, { "1403/01/15", 100.0, "تهران" }, { "1403/01/20", 200.0, "شیراز" }, { "1403/02/05", 50.0, "تهران" } });
            ws.Range("B2").Select();
            // The second run must reuse the same three columns. The used range staying at A1:F4
            // shows that no further columns were added.
            for (int run = 0; run < 2; run++)
                Assert.Equal("3 ستون شمسی اضافه شد.", Drive(() => { JalaliPivotTool.RunColumnsOnly(); RunMacros(); }, Press("افزودن ستون‌ها"), Ok)[1]);
            Assert.Equal(new[] { "سال شمسی|فصل شمسی|ماه شمسی", "1403|1-بهار|01-فروردین", "1403|1-بهار|01-فروردین", "1403|1-بهار|02-اردیبهشت" }, Lines(ws, "D1:F4"));
            Assert.Equal("$A$1:$F$4", ws.UsedRange.Address);
            Assert.True((bool)ws.Range("D1:F1").Font.Bold);

            var other = app.ActiveWorkbook.Worksheets.Add();
            Fill(other, "A1:B2", new object[,] { { "تاریخ", "مبلغ" }, { "1403/01/15", 100.0 } });
            other.Range("D2").Value2 = "busy";   // the second new column is taken
            other.Range("A2").Select();
            var texts = Drive(() => { JalaliPivotTool.RunColumnsOnly(); RunMacros(); }, Press("افزودن ستون‌ها"), Ok);
            Assert.StartsWith("خطا: ستون سمت چپ جدول خالی نیست", texts[1]);
            // The refused run writes nothing, so the used range ends at the busy cell D2.
            Assert.Equal("$A$1:$D$2", other.UsedRange.Address);
        }

        [Fact]
        public void JalaliPivot_OnATableWithCategoryCountQuartersAndChart()
        {
            var app = NewExcel();
            var ws = app.ActiveSheet;
            Fill(ws, "A1:C4", new object[,] { { "تاریخ", "مبلغ", "شعبه" }, { "1403/01/15", 100.0, "تهران" }, { "1403/04/20", 200.0, "شیراز" }, { "1403/02/05", 50.0, "تهران" } });
            // The data is made an Excel table first, so the Jalali columns are added inside it.
            ws.ListObjects.Add(1, ws.Range("A1:C4"), Type.Missing, 1);
            ws.Range("B3").Select();
            Drive(() => { JalaliPivotTool.RunPivot(); RunMacros(); }, f =>
            {
                var i = Inputs(f);
                ((ComboBox)i[2]).SelectedIndex = 3;   // category شعبه
                ((ComboBox)i[3]).SelectedIndex = 1;   // تعداد
                ((RadioButton)i[5]).Checked = true;   // سال-فصل
                ((CheckBox)i[8]).Checked = true;      // chart
                Button(f, "ساخت خلاصه").PerformClick();
            });
            Assert.Equal("$A$1:$F$4", ws.ListObjects[1].Range.Address);   // the table grew by the three columns
            // Row 3 holds 1403/04/20, which falls in Tir, the first month of summer.
            Assert.Equal("1403|2-تابستان|04-تیر", Lines(ws, "D3:F3")[0]);
            var summarySheet = app.ActiveSheet;
            Assert.Equal("خلاصه شمسی", summarySheet.Name);
            Assert.Equal(new[] { "خلاصهٔ شمسی — تعداد مبلغ", "منبع: Sheet1  ·  گروه‌بندی بر اساس تقویم شمسی  ·  TaldaLor" }, Lines(summarySheet, "A1:A2"));
            // Listing.Sheet describes the pivot as text, so its position, source table, row and
            // column fields and data field can be checked with Contains.
            string listing = Listing.Sheet(summarySheet, null);
            Assert.Contains(" at A4 from Table1; rows: سال شمسی (hiding (blank)), فصل شمسی (hiding (blank)); columns: شعبه;", listing);
            Assert.Contains("data: تعداد مبلغ (Count of مبلغ, #,##0); style PivotStyleMedium2", listing);
            // The single shape on the summary sheet comes from the chart checkbox.
            Assert.Equal(1, summarySheet.Shapes.Count);
        }

        // ---------------------------------------------------------------- file tools
        [Fact]
        public void TableOfContents_ListsSheetsFirstAndIsReused()
        {
            var app = NewExcel();
            var wb = app.ActiveWorkbook;
            var data = app.ActiveSheet; data.Name = "Data";
            // A1:C11 gives the header plus 10 data rows across 3 columns, as the index row for
            // Data reports.
            data.Range("A1:C11").Value2 = 1.0;
            var hidden = wb.Worksheets.Add(After: data); hidden.Name = "Hidden"; hidden.Range("A1:B2").Value2 = 1.0; hidden.Visible = 0;
            wb.Worksheets.Add(After: hidden).Name = "Empty";
            // The tool runs twice. The sheet count of 4 and the index sheet sitting first show
            // that the second run reused the existing sheet.
            for (int run = 0; run < 2; run++) FileTools.TableOfContents();
            var indexSheet = app.ActiveSheet;
            Assert.Equal(("فهرست", 1, 4), (indexSheet.Name, indexSheet.Index, wb.Worksheets.Count));
            Assert.Equal(new[] { "فهرست شیت‌های Book1||||", "||||", "ردیف|شیت|ردیف‌های داده|ستون‌ها|وضعیت",
                                 "1|Data|10|3|نمایان", "2|Hidden|1|2|پنهان", "3|Empty|0|1|نمایان" }, Lines(indexSheet, "A1:E6"));
            var links = indexSheet.Hyperlinks.Cast<Hyperlink>().Select(h => h.SubAddress + " " + h.ScreenTip);
            // Only visible sheets get a hyperlink; Hidden has none.
            Assert.Equal(new[] { "'Data'!A1 رفتن به Data", "'Empty'!A1 رفتن به Empty" }, links);
        }

        // Jan (Name, Amount), Feb (Amount, Name, Note) with an empty row; matched by header or by position.
        [Theory]
        [InlineData(true, "شیت|Name|Amount|Note", "Jan|Reza|20|", "Feb|Sara|30|x")]
        [InlineData(false, "شیت|Name|Amount|Note", "Jan|Reza|20|", "Feb|30|Sara|x")]
        public void MergeSheets_StacksRowsByHeaderOrByPosition(bool byHeader, string head, string jan2, string feb1)
        {
            var app = NewExcel();
            var jan = app.ActiveSheet; jan.Name = "Jan";
            Fill(jan, "A1:B3", new object[,] { { "Name", "Amount" }, { "Ali", 10.0 }, { "Reza", 20.0 } });
            var feb = app.ActiveWorkbook.Worksheets.Add(After: jan); feb.Name = "Feb";
            // Feb's third row is blank and is skipped. 2 Jan rows plus 2 Feb rows give the 4
            // merged rows, so the table spans A1:D5.
            Fill(feb, "A1:C4", new object[,] { { "Amount", "Name", "Note" }, { 30.0, "Sara", "x" }, { null, null, null }, { 40.0, "Omid", null } });
            var texts = Drive(() => { FileTools.MergeSheets(); RunMacros(); },
                f => { ((CheckBox)Inputs(f)[1]).Checked = byHeader; Button(f, "ادغام").PerformClick(); }, Ok);
            Assert.Equal("4 ردیف از 2 شیت در شیت «ادغام» جمع شد.", texts[1]);
            var ws = app.ActiveSheet;
            Assert.Equal(("ادغام", "$A$1:$D$5"), (ws.Name, ws.ListObjects[1].Range.Address));
            var l = Lines(ws, "A1:D5");
            // Matched by position, Feb's first column (Amount) lands under Name, which is why the
            // second InlineData row shows 30 before Sara.
            Assert.Equal(new[] { head, jan2, feb1 }, new[] { l[0], l[2], l[3] });
        }

        // Sheets S1, S2 grouped, exported into a folder where some names are taken.
        [Theory]
        [InlineData(1, "Book1.pdf", "Book1 (2).pdf")]
        [InlineData(0, "Book1 - S1.pdf", "Book1 - S1 (2).pdf|Book1 - S2.pdf")]
        [InlineData(2, "S2.xlsx|S2 (2).xlsx", "S1.xlsx|S2 (3).xlsx")]
        public void Export_WritesFilesWithFreeNames(int mode, string taken, string made)
        {
            var app = NewExcel();
            var wb = app.ActiveWorkbook;
            var s1 = app.ActiveSheet; s1.Name = "S1"; s1.Range("A1").Value2 = "a";
            var s2 = wb.Worksheets.Add(After: s1); s2.Name = "S2"; s2.Range("A1").Value2 = "b";
            // Selecting S1 and then S2 without replacing the selection groups both sheets.
            s1.Select(); s2.Select(false);
            string dir = Path.Combine(Path.GetTempPath(), "taldalor-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                foreach (var n in taken.Split('|')) File.WriteAllText(Path.Combine(dir, n), "old");
                Action<Form> folder = f =>
                {
                    // The folder dialog is reached through the shown form's non-public "owner"
                    // field, and its path is set there before the form is closed with OK.
                    var fbd = (FolderBrowserDialog)f.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                    fbd.SelectedPath = dir;
                    f.DialogResult = DialogResult.OK;
                };
                // The folder answer comes first; Cancel answers the final question about opening
                // the folder.
                var texts = Drive(() => FileTools.Export(mode), folder, Cancel);
                var files = made.Split('|');
                // With mode 2, S2.xlsx and S2 (2).xlsx are already taken, so the sheet S2 is
                // written as S2 (3).xlsx.
                Assert.Equal(files.Length + " فایل ساخته شد در:\n" + dir + "\n\nپوشه باز شود؟", texts.Last());
                Assert.Equal(taken.Split('|').Concat(files).OrderBy(x => x), Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x));
                string first = File.ReadAllText(Path.Combine(dir, files[0]));
                Assert.Contains("A1  a", first);
                Assert.Equal(mode == 1, first.Contains("A1  b"));   // one PDF holds the whole group
                Assert.Equal(1, app.Workbooks.Count);                // the copies made for .xlsx are closed
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void BreakLinks_TurnsExternalFormulasIntoValues()
        {
            var app = NewExcel();
            var ws = app.ActiveSheet;
            // With no external links, the only window is the notice.
            Assert.Equal(new[] { "این فایل لینک خارجی ندارد." }, Drive(FileTools.BreakLinks, Ok));
            ws.Range("A1").Formula = "='[Other.xlsx]Sheet1'!A1*2";
            ws.Range("A2").Formula = "=[Prices.xlsx]Rates!B3";
            ws.Range("A3").Formula = "=B1+1";
            // Cancelling the confirmation must leave every formula in place.
            Drive(FileTools.BreakLinks, Cancel);
            Assert.Equal("=[Prices.xlsx]Rates!B3", ws.Range("A2").Formula);
            // The first Ok confirms the break and the second dismisses the result. A3 refers only
            // to its own sheet, so it keeps its formula.
            var texts = Drive(FileTools.BreakLinks, Ok, Ok);
            Assert.StartsWith("2 لینک خارجی پیدا شد:\n\nOther.xlsx\nPrices.xlsx\n", texts[0]);
            Assert.Equal("2 لینک قطع شد.", texts[1]);
            Assert.Equal(new object[] { false, false, true }, new[] { "A1", "A2", "A3" }.Select(a => ws.Range(a).HasFormula));
        }

        // ---------------------------------------------------------------- smart date
        [Fact]
        public void SmartDate_WritesJalaliTextAndMarksWhatItCannotRead()
        {
            var app = NewExcel();
            var ws = app.ActiveSheet;
            // "1 تیر 04" has a two-digit year, read as 1404. 14030512 is read as year, month and
            // day, giving 1403/05/12. "xyz" cannot be read.
            Fill(ws, "A1:A3", new object[,] { { "1 تیر 04" }, { 14030512.0 }, { "xyz" } });
            ws.Range("A1:A3").Select();
            var texts = Drive(() => { SmartDateTool.Run(); RunMacros(); }, Ok, Ok);
            Assert.Equal(new[] { "1404/04/01", "1403/05/12", "xyz" }, Lines(ws, "A1:A3"));
            // The unreadable cell is left as it was and given colour 10087423.
            Assert.Equal(10087423, Convert.ToInt32(ws.Range("A3").Interior.Color));
            Assert.Equal("2 تاریخ تبدیل شد.\n1 سلول تشخیص داده نشد و زرد شد.", texts.Last());
        }

        // Data in A1:C5 and one formatted cell further out; the surplus rows / columns go.
        [Theory]
        [InlineData("Z100", true)]
        [InlineData("B50", true)]
        [InlineData("H3", true)]
        [InlineData("C5", false)]
        public void Slim_DeletesSurplusRowsAndColumns(string formatted, bool surplus)
        {
            var app = NewExcel();
            var ws = app.ActiveSheet;
            ws.Range("A1:C5").Value2 = 1.0;
            // A number format outside A1:C5 stretches the used range. C5 lies inside the data, so
            // that case has nothing to remove.
            ws.Range(formatted).NumberFormat = "0.00";
            bool? enabled = null;
            Action<Form> dialog = f =>
            {
                // The dialog answer records whether the cleanup button is enabled, then presses
                // it, or presses the close button when it is not.
                enabled = Button(f, "پاکسازی").Enabled;
                Button(f, enabled == true ? "پاکسازی" : "بستن").PerformClick();
            };
            // With surplus cells there are two windows, the dialog and the result message; without
            // them there is only the dialog.
            var texts = surplus ? Drive(FileTools.Slim, dialog, Ok) : Drive(FileTools.Slim, dialog);
            Assert.Equal(surplus, enabled);
            Assert.Equal(surplus ? 2 : 1, texts.Count);
            if (surplus) Assert.StartsWith("1 شیت پاکسازی شد.", texts[1]);
            Assert.Equal("$A$1:$C$5", ws.UsedRange.Address);
            // After cleanup the formatted cell's row or column has been deleted, so the address
            // reads back as General.
            Assert.Equal(surplus ? "General" : "0.00", ws.Range(formatted).NumberFormat);
        }
    }
}
