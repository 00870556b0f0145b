/*
 * Stacks the rows of several in-memory tables, each taking its first row as headers, into one new
 * worksheet. A first pass builds a combined header list and, for each table, a map from its
 * columns to output columns. A second pass copies every non-blank data row through that map,
 * putting the source sheet name first when asked. The result is written in one block, made into a
 * styled table and auto-fitted, with screen updating switched off and always restored.
 */
using System;
using System.Collections.Generic;
using TaldaLor.AddIn.UI;

namespace TaldaLor.AddIn.Tools
{
    /// <summary>ادغام فایل‌های اکسل (جمع عمودی) + تقسیم یک شیت به چند فایل.</summary>
    internal static partial class FileTools
    {
        private static void WriteMerged(List<(string Sheet, object[,] Values)> tables, bool byHeader, bool addSource)
        {
            // union ستون‌ها (بر اساس عنوان یا ترتیب موقعیت) با حفظ ترتیب ظاهر شدن؛ نگاشت هر جدول به ستون خودش در خروجی
            var unionHeaders = new List<string>();
            var maps = new List<int[]>();
            foreach (var (_, v) in tables)
            {
                int c0 = v.GetLowerBound(1), c1 = v.GetUpperBound(1);
                int r0 = v.GetLowerBound(0);
                var map = new int[c1 - c0 + 1];
                for (int c = c0; c <= c1; c++)
                {
                    // A blank header takes a positional name, so a blank third column becomes
                    // "ستون 3" and lines up with other blank third columns when matching by
                    // header.
                    string hdr = Convert.ToString(v[r0, c])?.Trim() ?? ""; if (hdr.Length == 0) hdr = "ستون " + (c - c0 + 1);
                    int j = byHeader ? unionHeaders.IndexOf(hdr) : c - c0;
                    if (byHeader && j < 0) { unionHeaders.Add(hdr); j = unionHeaders.Count - 1; }
                    // By position, the header list grows to the widest table's width, and each
                    // added slot takes its text from the first table that reaches it.
                    if (!byHeader) { while (unionHeaders.Count <= j) unionHeaders.Add(hdr); }
                    map[c - c0] = j;
                }
                maps.Add(map);
            }
            int colOffset = addSource ? 1 : 0;
            // ردیف‌ها را در حافظه جمع می‌کنیم (فقط ردیف‌های غیرخالی ادغامی) و یک بار نوشتن دسته‌ای به اکسل می‌کنیم
            var rows = new List<object[]>();
            for (int i = 0; i < tables.Count; i++)
            {
                var (sheet, v) = tables[i];
                int r0 = v.GetLowerBound(0), r1 = v.GetUpperBound(0), c0 = v.GetLowerBound(1), c1 = v.GetUpperBound(1);
                // Starts one past the header row, so headers are never copied as data.
                for (int r = r0 + 1; r <= r1; r++)
                {
                    var rowVals = new object[unionHeaders.Count + colOffset];
                    bool any = false;
                    for (int c = c0; c <= c1; c++)
                    {
                        object val = v[r, c]; if (val is int) val = null;  // cast تهی COM
                        // A row is kept only if some cell is neither null nor an empty string.
                        if (val != null && !(val is string s && s.Length == 0)) any = true;
                        // If one table repeats a header, both columns map to the same output
                        // column and the later value overwrites the earlier.
                        rowVals[maps[i][c - c0] + colOffset] = val;
                    }
                    if (!any) continue;  // ردیف خالی حذف می‌شه
                    if (addSource) rowVals[0] = sheet;   // ستون «شیت» همیشه اول
                    rows.Add(rowVals);
                }
            }
            // Columns a table lacks stay null in its rows.
            var output = new object[rows.Count + 1, unionHeaders.Count + colOffset];
            if (addSource) output[0, 0] = "شیت";
            for (int c = 0; c < unionHeaders.Count; c++) output[0, c + colOffset] = unionHeaders[c];
            for (int ri = 0; ri < rows.Count; ri++)
                for (int c = 0; c < unionHeaders.Count + colOffset; c++) output[ri + 1, c] = rows[ri][c];
            App.ScreenUpdating = false;
            try
            {
                dynamic ws = ExcelIO.NewSheet("ادغام");
                ExcelIO.WriteBlock(1, 1, output);
                // جدول اکسلی سازماندهی‌شده: فیلتر/مرتب‌سازی، سبک آماده و عرض خودکار ستون
                dynamic tableRange = ws.Range(ws.Cells[1, 1], ws.Cells[rows.Count + 1, unionHeaders.Count + colOffset]);
                // If table creation fails, the error is ignored and the written data stays as
                // plain cells.
                try
                {
                    dynamic lo = ws.ListObjects.Add(1, tableRange, System.Type.Missing, 1);
                    lo.TableStyle = "TableStyleMedium2";
                }
                catch { }
                ws.Columns.AutoFit();
                ws.Range("A1").Select();
            }
            finally { App.ScreenUpdating = true; }
            // The count covers only kept data rows, not headers or dropped blank rows.
            Msg.Info(string.Format("{0:N0} ردیف از {1} شیت در شیت «ادغام» جمع شد.", rows.Count, tables.Count));
        }
    }
}
