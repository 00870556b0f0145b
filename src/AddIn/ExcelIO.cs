/*
 * Reads the intersection of the selection with its sheet's used range into a flat list of cell
 * records, area by area, fetching values, formulas and number formats in bulk and going to single
 * cells only when formats differ. Changed values go back through Runs, which sorts cells by column
 * and then row and groups consecutive rows into vertical blocks, each written with one SetValue.
 * ForRuns uses the same grouping to hand each block to a caller's action as a range. Writes always
 * target the sheet of the active cell, so the cells should come from the active sheet. NewSheet
 * appends a sheet and tries names until one is accepted.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TaldaLor.AddIn.UI;

namespace TaldaLor.AddIn
{
    internal static class ExcelIO
    {
        public static dynamic App => ExcelDnaUtil.Application;

        /// <summary>The current selection intersected with the used range of its sheet</summary>
        public static dynamic? UsedSelection()
        {
            try
            {
                dynamic selection = App.Selection;
                // Reading Address throws when the selection has no such property, so control moves
                // to the catch and null is returned.
                _ = (string)selection.Address;
                return App.Intersect(selection, selection.Worksheet.UsedRange);
            }
            catch { return null; }
        }

        /// <summary>Reads the whole range in one pass and lists its cells (up to max), marking formulas and dates</summary>
        public static List<CellItem> ReadCells(dynamic rangeObj, int max, bool needFormats)
        {
            var list = new List<CellItem>();
            if (rangeObj == null) return list;
            foreach (dynamic area in (System.Collections.IEnumerable)rangeObj.Areas)
            {
                int row0 = (int)area.Row;
                int col0 = (int)area.Column;
                int rows = (int)area.Rows.Count;
                int cols = (int)area.Columns.Count;
                object vals = area.Value2;
                // HasFormula is true, false or null for a mix, so only an explicit false skips
                // reading Formula.
                object hasFormula = area.HasFormula;       // false = no formulas in the area -> Formula is not read
                object? formulas = hasFormula is bool hf && !hf ? null : area.Formula;
                object? fmtsObj = needFormats ? (object?)area.NumberFormat : null;
                // NumberFormat is a single string only when every cell in the area shares one
                // format; otherwise each cell's format is read on its own.
                bool mixedFormats = needFormats && fmtsObj is not string;   // NumberFormat as a table: cell by cell only
                for (int rr = 0; rr < rows; rr++)
                {
                    for (int cc = 0; cc < cols; cc++)
                    {
                        // Value2 is a 1-based two-dimensional array for a multi-cell area and a
                        // plain value for a single cell.
                        object v = vals is object[,] a2 ? a2[rr + 1, cc + 1]! : vals;
                        bool f = (formulas is object[,] f2 ? f2[rr + 1, cc + 1] : formulas) is string fa && fa.StartsWith("=");
                        bool d = false;
                        // Value2 gives dates as serial doubles, so only doubles are checked
                        // against their format.
                        if (needFormats && v is double)
                        {
                            string fmt = !mixedFormats ? (string)fmtsObj! : Convert.ToString(area.Cells[rr + 1, cc + 1].NumberFormat);
                            d = LooksLikeDate(fmt);
                        }
                        list.Add(new CellItem { Row = row0 + rr, Col = col0 + cc, Value = v, IsFormula = f, HasDateFormat = d });
                        // The cap counts across all areas: with max 3 and a 2x2 area, the list
                        // returns after the third cell.
                        if (list.Count >= max) return list;
                    }
                }
            }
            return list;
        }

        public static bool LooksLikeDate(string fmt)
        {
            if (string.IsNullOrEmpty(fmt) || fmt == "General" || fmt == "@") return false;
            string f = fmt.ToLowerInvariant();
            // && binds tighter than ||, so "dd/mm" passes through the d-and-m test while "0.00"
            // fails all three.
            return f.Contains("yy") || f.Contains(",16]") || f.Contains("d") && f.Contains("m");
        }

        /// <summary>Writes values in vertical runs through ExcelReference on the active sheet</summary>
        public static void WriteValues(IEnumerable<KeyValuePair<CellItem, object>> changes)
        {
            // The sheet id comes from the active cell, so values land on the active sheet whatever
            // sheet the items were read from.
            IntPtr sheetId = ((ExcelReference)XlCall.Excel(XlCall.xlfActiveCell)).SheetId;
            foreach (var run in Runs(changes.Select(c => (c.Key.Row, c.Key.Col, c.Value))))
            {
                var block = new object[run.values.Count, 1];
                for (int i = 0; i < run.values.Count; i++)
                    block[i, 0] = run.values[i] ?? ExcelEmpty.Value;
                // ExcelReference is zero-based while items are 1-based: a run at row 5 with 3
                // values covers rows 4 to 6.
                var target = new ExcelReference(run.row - 1, run.row - 1 + run.values.Count - 1,
                                                run.col - 1, run.col - 1, sheetId);
                target.SetValue(block);
            }
        }

        /// <summary>Writes a block of values starting at a given cell</summary>
        public static void WriteBlock(int row, int col, object[,] data)
        {
            // An empty array returns early, before a reference with a last row below its first
            // could be built.
            if (data.Length == 0) return;
            var target = new ExcelReference(row - 1, row - 1 + data.GetLength(0) - 1, col - 1, col - 1 + data.GetLength(1) - 1,
                                            ((ExcelReference)XlCall.Excel(XlCall.xlfActiveCell)).SheetId);
            // Nulls are replaced in the caller's own array.
            for (int i = 0; i < data.GetLength(0); i++)
                for (int j = 0; j < data.GetLength(1); j++)
                    if (data[i, j] == null) data[i, j] = ExcelEmpty.Value;
            target.SetValue(data);
        }

        /// <summary>Runs an action on each vertical run of cells on the sheet</summary>
        public static void ForRuns(object sheetObj, IEnumerable<(int row, int col)> cells, Action<dynamic> action)
        {
            dynamic ws = sheetObj;
            foreach (var run in Runs(cells.Select(c => (c.row, c.col, (object?)null))))
            {
                dynamic rng = ws.Range(ws.Cells[run.row, run.col], ws.Cells[run.row + run.values.Count - 1, run.col]);
                action(rng);
            }
        }

        /// <summary>
        /// Column 2 with rows 3, 4, 5 and 7 yields a run of three at row 3 and a run of one at row
        /// 7; a repeated cell starts a new run.
        /// </summary>
        static IEnumerable<(int row, int col, List<object?> values)> Runs(IEnumerable<(int row, int col, object? val)> items)
        {
            var sorted = items.OrderBy(x => x.col).ThenBy(x => x.row).ToList();
            for (int i = 0; i < sorted.Count;)
            {
                var first = sorted[i];
                var vals = new List<object?> { first.val };
                int j = i + 1;
                while (j < sorted.Count && sorted[j].col == first.col && sorted[j].row == first.row + (j - i))
                {
                    vals.Add(sorted[j].val);
                    j++;
                }
                yield return (first.row, first.col, vals);
                i = j;
            }
        }

        /// <summary>A new sheet at the end of the workbook, with a free name and right-to-left direction</summary>
        public static dynamic NewSheet(string baseName)
        {
            dynamic book = App.ActiveWorkbook;
            // Adding after the last worksheet puts the new sheet at the end.
            dynamic sheet = book.Worksheets[book.Worksheets.Count];
            dynamic added = book.Worksheets.Add(After: sheet);
            string name = baseName;
            int n = 2;
            while (true)
            {
                try { added.Name = name; }
                catch
                {
                    // A taken name moves on to "baseName 2", "baseName 3" and so on; after
                    // "baseName 98" is refused the loop stops and the sheet keeps the name Excel
                    // gave it.
                    name = baseName + " " + n++;
                    if (n > 99) break;
                    continue;
                }
                break;
            }
            // A failure to set the direction is ignored.
            try { added.DisplayRightToLeft = true; } catch { }
            added.Activate();
            return added;
        }

        public static void Info(string text) => Msg.Info(text);

        public sealed class Owner : IWin32Window
        {
            public IntPtr Handle { get; }
            /// <summary>
            /// Wraps Excel's main window handle as a dialog owner, or zero when it cannot be read.
            /// </summary>
            public Owner() { try { Handle = new IntPtr(Convert.ToInt64(App.Hwnd)); } catch { Handle = IntPtr.Zero; } }
        }
    }
}
