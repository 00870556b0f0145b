/*
 * Lets the user pick two tables on the workbook, map their amount, date and text columns in a
 * dialog, and match their rows by amount with the optional date and text. Pick reads each
 * selection into a Table holding its position, raw values and labelled headers, and Items turns
 * the data rows into RecItem entries whose Index is the row's position inside the selection. After
 * matching, Report optionally colours the source rows and builds the report sheet, turning each
 * Index back into a sheet row number. Dates in the report are shown in the Jalali calendar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    /// <summary>
    /// Finds the rows of one table that are not in the other and writes a report sheet.
    /// </summary>
    internal static class ReconcileTool
    {
        public static void Run()
        {
            var a = Pick("جدول اول را انتخاب کنید (مثلاً صورت‌حساب بانک) — کل جدول با ردیف عنوان:", "مغایرت‌گیری — جدول اول", "صورت‌حساب بانک");
            if (a == null) return;
            var b = Pick("جدول دوم را انتخاب کنید (مثلاً دفتر حساب بانک در سیستم):", "مغایرت‌گیری — جدول دوم", "دفاتر");
            if (b == null) return;

            using (var dialog = new ReconcileDialog(a, b))
            {
                // Cancelling the dialog ends the tool without matching or writing anything.
                if (dialog.ShowDialog(new ExcelIO.Owner()) != System.Windows.Forms.DialogResult.OK) return;
                var map = dialog.Mapping;
                var res = Reconciler.Match(
                    Items(a, map.AmountA, map.DateA, map.TextA),
                    Items(b, map.AmountB, map.DateB, map.TextB),
                    map.Options);
                // The report is queued with Excel-DNA's QueueAsMacro so the sheet changes run in
                // Excel's macro context after the dialog has closed; errors inside it are shown to
                // the user instead of escaping the queued callback.
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    try { Report(a, b, map, res); }
                    catch (Exception ex) { Msg.Error("خطا: " + ex.Message); }
                });
            }
        }

        /// <summary>
        /// Row and Col are the sheet coordinates of the selection's top-left cell, and Values is
        /// the 1-based array read from Value2, so Values[1, c] is the title row.
        /// </summary>
        internal sealed class Table
        {
            public string Title, SheetName;
            public object Sheet;
            public int Row, Col, Rows, Cols;
            public object[,] Values;
            public string[] Headers;
            public bool HasHeader = true;
        }

        private static Table Pick(string prompt, string title, string name)
        {
            dynamic app = ExcelIO.App;
            object sel = null;
            // Offers the region around the current selection as the default; if there is no usable
            // selection the prompt starts empty.
            try { sel = app.Selection.CurrentRegion.Address; }
            catch { }
            // Input type 8 asks Excel for a range reference; pressing Cancel returns the boolean
            // false, which the next line turns into null.
            dynamic range = app.InputBox(prompt, title, sel ?? Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8);
            if (range is bool) return null;
            // With a multi-area selection only the first area is used.
            if (Convert.ToInt32(range.Areas.Count) > 1) range = range.Areas[1];
            var t = new Table
            {
                Title = name,
                Sheet = range.Worksheet,
                SheetName = (string)range.Worksheet.Name,
                Row = (int)range.Row,
                Col = (int)range.Column,
                Rows = (int)range.Rows.Count,
                Cols = (int)range.Columns.Count,
            };
            if (t.Rows < 2) { Msg.Info("جدول باید حداقل دو ردیف داشته باشد."); return null; }
            t.Values = range.Value2 as object[,];
            if (t.Values == null) { Msg.Info("جدول خالی است."); return null; }
            t.Headers = new string[t.Cols];
            for (int c = 1; c <= t.Cols; c++)
            {
                var h = Convert.ToString(t.Values[1, c])?.Trim();
                // Each label gets the sheet column letter appended, so duplicate or blank titles
                // stay distinguishable; for a table starting in column C, its second column is
                // labelled with the letter for column 4, D.
                t.Headers[c - 1] = (string.IsNullOrEmpty(h) ? "ستون" : h) + "  (" + CellItem.ColName(t.Col + c - 1) + ")";
            }
            return t;
        }

        /// <summary>
        /// Column arguments are zero-based positions from the mapping, hence the +1 into the
        /// 1-based Values array; a negative date or text column means that column was not mapped.
        /// </summary>
        private static List<RecItem> Items(Table t, int amountCol, int dateCol, int textCol)
        {
            var items = new List<RecItem>();
            var opts = new SmartDateOptions();
            // Starts at 2 while HasHeader is set, skipping the title row; r is kept as the item's
            // Index so results can be traced back to the selection.
            for (int r = t.HasHeader ? 2 : 1; r <= t.Rows; r++)
            {
                var amt = Reconciler.Amount(t.Values[r, amountCol + 1]);
                // Rows whose amount cannot be read or is zero are left out, so they are never
                // matched, reported or coloured.
                if (amt == null || amt.Value == 0m) continue;
                DateTime? date = null;
                if (dateCol >= 0)
                {
                    var cell = t.Values[r, dateCol + 1];
                    // The second argument tells the parser whether the cell holds a number; a date
                    // that cannot be parsed leaves Date as null instead of skipping the row.
                    var parsed = SmartDate.Parse(cell, cell is double, opts);
                    if (parsed.Ok) date = parsed.Date;
                }
                items.Add(new RecItem
                {
                    Index = r,
                    Amount = amt.Value,
                    Date = date,
                    Text = textCol >= 0 ? Convert.ToString(t.Values[r, textCol + 1]) : null,
                });
            }
            return items;
        }

        /// <summary>
        /// Returns null for a missing date, which leaves the report cell empty, and otherwise the
        /// Jalali date formatted with slashes.
        /// </summary>
        private static object JalaliText(DateTime? d)
        {
            if (d == null) return null;
            var j = JalaliCalendar.FromGregorian(d.Value);
            return DateInput.FormatSlash(j.Year, j.Month, j.Day, true);
        }

        private static void Report(Table a, Table b, ReconcileDialog.Map m, RecResult res)
        {
            dynamic app = ExcelIO.App;
            // Screen updating is switched off for the many cell writes and restored in the finally
            // block even if the report fails.
            app.ScreenUpdating = false;
            try
            {
                if (m.Colour)
                {
                    // Matched rows in both tables get one fill colour and rows found only in one
                    // table get another.
                    Paint(a, res.Matched.Select(x => x.A.Index), 0xCEEFC6);
                    Paint(b, res.Matched.Select(x => x.B.Index), 0xCEEFC6);
                    Paint(a, res.OnlyA.Select(x => x.Index), 0xCEC7FF);
                    Paint(b, res.OnlyB.Select(x => x.Index), 0xCEC7FF);
                }
                dynamic sheet = ExcelIO.NewSheet("مغایرت");
                var lines = new List<object[]>();
                // Totals of the unmatched amounts on each side, shown beside their counts.
                var sumA = res.OnlyA.Sum(x => x.Amount);
                var sumB = res.OnlyB.Sum(x => x.Amount);

                // Every report line has exactly eight cells so the list can be copied into a
                // rectangular block.
                lines.Add(new object[] { "گزارش مغایرت", null, null, null, null, null, null, null });
                lines.Add(new object[] { a.Title + ": " + a.SheetName, null, null, null, b.Title + ": " + b.SheetName, null, null, null });
                lines.Add(new object[] { "تطبیق‌شده", (double)res.Matched.Count, "فقط در " + a.Title, (double)res.OnlyA.Count, "جمع", (double)sumA, null, null });
                lines.Add(new object[] { null, null, "فقط در " + b.Title, (double)res.OnlyB.Count, "جمع", (double)sumB, null, null });
                lines.Add(new object[8]);

                // Sheet rows are 1-based and the section title is about to be added at index
                // lines.Count, so with five lines already present the title lands on row 6; the
                // styling loop uses these row numbers.
                int hRowA = lines.Count + 1;
                lines.Add(new object[] { "فقط در " + a.Title + " (در " + b.Title + " نیست)", null, null, null, null, null, null, null });
                lines.Add(new object[] { "ردیف", "تاریخ", "مبلغ", "شرح", null, null, null, null });
                foreach (var it in res.OnlyA)
                    lines.Add(new object[] { (double)(a.Row + it.Index - 1), JalaliText(it.Date), (double)it.Amount, it.Text, null, null, null, null });

                lines.Add(new object[8]);
                int hRowB = lines.Count + 1;
                lines.Add(new object[] { "فقط در " + b.Title + " (در " + a.Title + " نیست)", null, null, null, null, null, null, null });
                lines.Add(new object[] { "ردیف", "تاریخ", "مبلغ", "شرح", null, null, null, null });
                foreach (var it in res.OnlyB)
                    lines.Add(new object[] { (double)(b.Row + it.Index - 1), JalaliText(it.Date), (double)it.Amount, it.Text, null, null, null, null });

                lines.Add(new object[8]);
                int hMatched = lines.Count + 1;
                lines.Add(new object[] { "تطبیق‌شده", null, null, null, null, null, null, null });
                lines.Add(new object[] { "ردیف " + a.Title, "تاریخ", "مبلغ", "شرح", "ردیف " + b.Title, "تاریخ", "مبلغ", "شرح" });
                foreach (var p in res.Matched)
                    lines.Add(new object[] { (double)(a.Row + p.A.Index - 1), JalaliText(p.A.Date), (double)p.A.Amount, p.A.Text,
                        (double)(b.Row + p.B.Index - 1), JalaliText(p.B.Date), (double)p.B.Amount, p.B.Text });

                // All lines are written in a single block call from A1 instead of cell by cell.
                var block = new object[lines.Count, 8];
                for (int i = 0; i < lines.Count; i++)
                    for (int j = 0; j < 8; j++) block[i, j] = lines[i][j];
                ExcelIO.WriteBlock(1, 1, block);

                dynamic title = sheet.Range("A1");
                title.Font.Size = 14;
                title.Font.Bold = true;
                title.Font.Color = 0x784E1F;
                sheet.Range("A3:F4").Font.Bold = true;
                // Styles each section title row and the column-title row directly below it.
                foreach (var (row, color) in new[] { (hRowA, 0x3D45D6), (hRowB, 0x3D45D6), (hMatched, 0x217346) })
                {
                    dynamic head = sheet.Range(sheet.Cells[row, 1], sheet.Cells[row, 8]);
                    head.Font.Bold = true;
                    head.Font.Color = color;
                    head.Font.Size = 12;
                    dynamic cols = sheet.Range(sheet.Cells[row + 1, 1], sheet.Cells[row + 1, 8]);
                    cols.Font.Bold = true;
                    cols.Interior.Color = 0xF3EEE9;
                }
                // Columns C and G hold the amounts of the detail sections, and F3:F4 hold the two
                // totals.
                sheet.Columns("C").NumberFormat = "#,##0.##;[Red]-#,##0.##";
                sheet.Columns("G").NumberFormat = "#,##0.##;[Red]-#,##0.##";
                sheet.Range("F3:F4").NumberFormat = "#,##0.##;[Red]-#,##0.##";
                sheet.Columns("A:H").AutoFit();
                sheet.Range("A1").Select();
            }
            finally
            {
                app.ScreenUpdating = true;
            }

            // Colours the whole width of the selected table on the source sheet, using the same
            // Index-to-row conversion as the report.
            void Paint(Table t, IEnumerable<int> rows, int color)
            {
                foreach (var r in rows)
                {
                    dynamic s = t.Sheet;
                    s.Range(s.Cells[t.Row + r - 1, t.Col], s.Cells[t.Row + r - 1, t.Col + t.Cols - 1]).Interior.Color = color;
                }
            }
        }
    }
}
