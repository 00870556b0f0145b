/*
 * Adds Persian-calendar period columns next to the table under the active cell and, in pivot mode,
 * builds a summary pivot table from them. Run reads the table into a Source, shows a modal dialog
 * that fills a Choice, then queues Apply to run in Excel's macro context. Apply finds or creates
 * one output column per JalaliGrouping header and parses every date cell with SmartDate. It writes
 * the period values and, when pivot is true, adds a new sheet holding a pivot table, a title and
 * an optional chart. Unparsable non-empty dates are counted and reported rather than stopping the
 * run.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    // ستون/جدول محوری تاریخ شمسی بر اساس سال/فصل/ماه شمسی
    internal static class JalaliPivotTool
    {
        public static void RunColumnsOnly() { Run(false); }
        public static void RunPivot() { Run(true); }

        /// <summary>
        /// Row and Col are the 1-based sheet position of the table's top-left cell. Values is the
        /// 1-based Value2 array, with the header in row 1. Headers is 0-based.
        /// </summary>
        internal sealed class Source { public dynamic Sheet, ListObject, Range; public int Row, Col, Rows, Cols; public string[] Headers; public object[,] Values; }

        /// <summary>
        /// The column fields are 0-based indexes into Headers, and a CategoryCol of -1 means no
        /// category split.
        /// </summary>
        internal sealed class Choice { public int DateCol, ValueCol, CategoryCol = -1, Grouping, Aggregate; public bool Chart = true; }

        private static void Run(bool pivot)
        {
            var src = ReadSource();
            if (src == null) return;
            using (var dlg = new JalaliPivotDialog(src, pivot))
            {
                if (dlg.ShowDialog(new ExcelIO.Owner()) != DialogResult.OK) return;
                var ch = dlg.Choice;
                // Only ch is captured, not the dialog, which is disposed when the using block
                // ends. Exceptions from the queued work are shown as a message, because no caller
                // receives them.
                ExcelAsyncUtil.QueueAsMacro(() => { try { Apply(src, ch, pivot); } catch (Exception ex) { Msg.Error("خطا: " + ex.Message); } });
            }
        }

        private static Source ReadSource()
        {
            dynamic app = ExcelIO.App;
            dynamic act;
            // A null active cell is turned into an exception so it reaches the same message as a
            // failed lookup.
            try { act = app.ActiveCell; if (act == null) throw new Exception(); }
            catch { Msg.Info("روی یکی از سلول‌های جدول کلیک کنید."); return null; }
            var s = new Source();
            s.Sheet = act.Worksheet;
            try { s.ListObject = act.ListObject; } catch { s.ListObject = null; }
            if (s.ListObject != null) s.Range = s.ListObject.Range; else s.Range = act.CurrentRegion;
            s.Row = (int)s.Range.Row; s.Col = (int)s.Range.Column; s.Rows = (int)s.Range.Rows.Count; s.Cols = (int)s.Range.Columns.Count;
            // The table needs a header row plus at least one data row.
            if (s.Rows < 2) { Msg.Info("جدول باید ردیف عنوان و حداقل یک ردیف داده داشته باشد."); return null; }
            var arr = s.Range.Value2 as object[,];
            if (arr == null) { Msg.Info("جدول پیدا نشد."); return null; }
            s.Values = arr;
            s.Headers = new string[s.Cols];
            for (int i = 1; i <= s.Cols; i++)
            {
                var h = Convert.ToString(arr[1, i])?.Trim();
                // A blank header is named from its absolute sheet column. For example, the third
                // column of a table starting at column C is sheet column 5.
                s.Headers[i - 1] = string.IsNullOrEmpty(h) ? "ستون " + CellItem.ColName(s.Col + i - 1) : h;
            }
            return s;
        }

        private static void Apply(Source s, Choice ch, bool pivot)
        {
            dynamic app = ExcelIO.App;
            app.ScreenUpdating = false;
            try
            {
                s.Sheet.Activate();
                var jNames = JalaliGrouping.Headers;
                var outCols = new int[jNames.Length];
                int next = s.Col + s.Cols;
                for (int i = 0; i < jNames.Length; i++)
                {
                    // A column already carrying this exact header is reused, so running the tool
                    // again overwrites it instead of adding duplicates.
                    int existing = Array.IndexOf(s.Headers, jNames[i]);
                    if (existing >= 0) outCols[i] = s.Col + existing;
                    else if (s.ListObject != null)
                    {
                        dynamic added = s.ListObject.ListColumns.Add();
                        added.Name = jNames[i];
                        // ListColumns Index is 1-based within the table, so s.Col + Index - 1
                        // gives the sheet column.
                        outCols[i] = s.Col + Convert.ToInt32(added.Index) - 1;
                    }
                    else
                    {
                        // In a plain range the new columns go right after the table; for a table
                        // at columns 2–5, next starts at 6. Each probed column must be empty over
                        // the table's rows.
                        dynamic probe = s.Sheet.Range(s.Sheet.Cells[s.Row, next], s.Sheet.Cells[s.Row + s.Rows - 1, next]);
                        if (Convert.ToDouble(app.WorksheetFunction.CountA(probe)) > 0)
                            throw new Exception("ستون سمت چپ جدول خالی نیست؛ یک ستون خالی کنار جدول بگذارید.");
                        outCols[i] = next++;
                    }
                }
                var opts = new SmartDateOptions();
                int n = s.Rows - 1;
                var jv = new object[n, jNames.Length];
                int bad = 0;
                for (int r = 0; r < n; r++)
                {
                    // Data row r sits at array row r + 2 (1-based, after the header), and DateCol
                    // is shifted to 1-based.
                    var v = s.Values[r + 2, ch.DateCol + 1];
                    var parsed = SmartDate.Parse(v, v is double, opts);
                    // Unparsed rows keep null period values and are written blank. Only non-empty
                    // cells count as bad, so empty dates cause no warning.
                    if (!parsed.Ok) { if (v != null) bad++; continue; }
                    var gs = JalaliGrouping.Values(parsed.Date.Value);
                    for (int g = 0; g < jNames.Length; g++) jv[r, g] = gs[g];
                }
                for (int g = 0; g < jNames.Length; g++)
                {
                    var block = new object[n + 1, 1]; block[0, 0] = jNames[g];
                    for (int r = 0; r < n; r++) block[r + 1, 0] = jv[r, g];
                    // Columns are written one at a time because reused and added columns need not
                    // be adjacent.
                    ExcelIO.WriteBlock(s.Row, outCols[g], block);
                    s.Sheet.Cells[s.Row, outCols[g]].Font.Bold = true;
                }
                if (!pivot) { app.ScreenUpdating = true; Msg.Info(string.Format("{0} ستون شمسی اضافه شد.", jNames.Length) + (bad > 0 ? "\n" + string.Format("{0:N0} ردیف تاریخ قابل تشخیص نداشت.", bad) : "")); return; }

                // خلاصهٔ شمسی
                dynamic wb = app.ActiveWorkbook;
                // A plain range is widened to the rightmost output column. For columns 2–5 with
                // outputs 6–8, the range ends at column 8.
                dynamic target = s.ListObject != null ? s.ListObject.Range : s.Sheet.Range(s.Sheet.Cells[s.Row, s.Col], s.Sheet.Cells[s.Row + s.Rows - 1, Math.Max(s.Col + s.Cols - 1, outCols.Max())]);
                string valHeader = s.Headers[ch.ValueCol];
                dynamic summarySheet = ExcelIO.NewSheet("خلاصه شمسی");
                // A non-table source uses an absolute external-form address, so the cache can
                // resolve it from the new sheet.
                string srcName = s.ListObject != null ? (string)s.ListObject.Name : (string)target.Address(true, true, 1, true);
                dynamic pc = wb.PivotCaches().Create(1, srcName);
                // The tick remainder gives up to five digits to vary the name, but it does not
                // guarantee uniqueness.
                dynamic pt = pc.CreatePivotTable(summarySheet.Range("A4"), "ST_Jalali_" + (DateTime.Now.Ticks % 100000));
                // Grouping 1 selects year and quarter, 2 selects year, and 3 selects month. Any
                // other value selects year and month. These literal names must match the headers
                // written from JalaliGrouping.Headers, or the field lookups fail.
                var rowFields = ch.Grouping == 1 ? new[] { "سال شمسی", "فصل شمسی" } : ch.Grouping == 2 ? new[] { "سال شمسی" } : ch.Grouping == 3 ? new[] { "ماه شمسی" } : new[] { "سال شمسی", "ماه شمسی" };
                int pos = 1;
                foreach (var f in rowFields) { dynamic rf = pt.PivotFields(f); rf.Orientation = 1; rf.Position = pos++; }
                if (ch.CategoryCol >= 0) { dynamic cf = pt.PivotFields(s.Headers[ch.CategoryCol]); cf.Orientation = 2; }
                // تجمیع خلاصه
                int aggConst = ch.Aggregate == 1 ? -4112 : (ch.Aggregate == 2 ? -4106 : -4157);
                string aggCap = (ch.Aggregate == 1 ? "تعداد " : ch.Aggregate == 2 ? "میانگین " : "جمع ") + valHeader;
                dynamic df = pt.AddDataField(pt.PivotFields(valHeader), aggCap, aggConst);
                // Formatting failures are ignored so that styling never aborts the summary.
                try { df.NumberFormat = ch.Aggregate == 1 ? "#,##0" : "#,##0;[Red]-#,##0"; } catch { }
                try { pt.TableStyle2 = "PivotStyleMedium2"; } catch { }
                // پنهان کردن مقادیر خالی
                foreach (var f in rowFields) { try { dynamic it = pt.PivotFields(f).PivotItems("(blank)"); it.Visible = false; } catch { } }

                // The title occupies rows 1–2, which the pivot placed at A4 leaves free.
                var title = new object[,] { { "خلاصهٔ شمسی — " + aggCap }, { null } };
                title[1, 0] = "منبع: " + s.Sheet.Name + "  ·  گروه‌بندی بر اساس تقویم شمسی  ·  TaldaLor";
                ExcelIO.WriteBlock(1, 1, title);
                summarySheet.Range("A1").Font.Size = 14; summarySheet.Range("A1").Font.Bold = true; summarySheet.Range("A1").Font.Color = 7884319; summarySheet.Range("A2").Font.Color = 8421504;
                if (ch.Chart)
                {
                    try
                    {
                        // The chart is placed 20 points to the right of the pivot's range.
                        dynamic rng = pt.TableRange1; double chartLeft = Convert.ToDouble(rng.Left) + Convert.ToDouble(rng.Width) + 20;
                        dynamic chartShape;
                        // If AddChart2 fails, AddChart is tried with the same position and size.
                        // Any chart failure is swallowed, and the summary remains.
                        try { chartShape = summarySheet.Shapes.AddChart2(201, 51, chartLeft, 60, 520, 300); } catch { chartShape = summarySheet.Shapes.AddChart(51, chartLeft, 60, 520, 300); }
                        chartShape.Chart.SetSourceData(rng);
                    }
                    catch { }
                }
                summarySheet.Range("A1").Select();
                app.ScreenUpdating = true;
                if (bad > 0) Msg.Info(string.Format("خلاصه ساخته شد.\n{0:N0} ردیف تاریخ قابل تشخیص نداشت و در خلاصه نیامد.", bad));
            }
            finally { app.ScreenUpdating = true; }
        }
    }
}
