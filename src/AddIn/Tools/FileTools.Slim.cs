/*
 * Reads each worksheet's used-range extent and its last real cell, shows these with the workbook's
 * file size in a dialog, and after OK deletes the rows and columns between the last real cell and
 * the used-range edge. Screen updating is off during deletion and always restored; a sheet that
 * throws is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TaldaLor.AddIn.UI;

namespace TaldaLor.AddIn.Tools;

internal static partial class FileTools
{
    public static void Slim()
    {
        var wb = Book();
        if (wb is not null)
        {
            List<SlimInfo> slimInfos = new();
            dynamic sheets = wb.Worksheets;
            foreach (dynamic ws in sheets)
            {
                dynamic usedRange = ws.UsedRange;
                // UsedRows is the last row the used range reaches: a range starting at row 3 with
                // 10 rows gives 3 + 10 - 1 = 12. UsedCols works the same way for columns.
                SlimInfo sheet = new()
                {
                    Name = ws.Name,
                    UsedRows = Convert.ToInt32(usedRange.Row) + Convert.ToInt32(usedRange.Rows.Count) - 1,
                    UsedCols = Convert.ToInt32(usedRange.Column) + Convert.ToInt32(usedRange.Columns.Count) - 1,
                    LastRow = LastCell(ws, 1),
                    LastCol = LastCell(ws, 2)
                };
                try { sheet.Shapes = Convert.ToInt32(ws.Shapes.Count); } catch { }
                slimInfos.Add(sheet);
            }

            long size = 0;
            try
            {
                string wbPath = wb.FullName;
                // Size stays 0 for an unsaved workbook or when reading the path fails.
                if (File.Exists(wbPath)) size = new FileInfo(wbPath).Length;
            }
            catch { }

            using SlimDialog dlg = new(slimInfos, size);
            if (dlg.ShowDialog(new ExcelIO.Owner()) != DialogResult.OK) return;

            int sheetCount = 0;
            App.ScreenUpdating = false;
            try
            {
                foreach (var sheet in slimInfos.Where(x => x.ExcessRows > 0 || x.ExcessCols > 0))
                {
                    var ws = wb.Worksheets[sheet.Name];
                    try
                    {
                        // Deletion spans from just past the last real cell to the used-range edge,
                        // so LastCol 5 and UsedCols 8 removes columns 6 to 8.
                        if (sheet.ExcessCols > 0) ws.Range(ws.Cells[1, sheet.LastCol + 1], ws.Cells[1, sheet.UsedCols]).EntireColumn.Delete();
                        if (sheet.ExcessRows > 0) ws.Range(ws.Cells[sheet.LastRow + 1, 1], ws.Cells[sheet.UsedRows, 1]).EntireRow.Delete();
                        // The address is read and discarded; only the access to UsedRange matters.
                        string _ = ws.UsedRange.Address;
                        sheetCount++;
                    }
                    catch { }
                }
            }
            finally { App.ScreenUpdating = true; }

            // The count covers only sheets whose deletions did not throw.
            Msg.Info($"{sheetCount} شیت پاکسازی شد.\nفایل را ذخیره کنید تا حجمش کم شود؛ حجم جدید بعد از ذخیره دیده می\u200Cشود.");
        }
    }
}
