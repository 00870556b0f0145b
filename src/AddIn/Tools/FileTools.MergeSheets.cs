/*
 * Lists the visible worksheets, requires at least two, and asks the user through a dialog which
 * ones to merge and how. The chosen sheets' used-range values are read as name-and-table pairs,
 * and writing the merged result is queued to run later as an Excel macro.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ExcelDna.Integration;
using TaldaLor.AddIn.UI;

namespace TaldaLor.AddIn.Tools
{
    internal static partial class FileTools
    {
        /// <summary>
        /// ادغام شیت‌ها: کاربر از میان شیت‌های قابل‌مشاهده چند شیت را انتخاب می‌کند؛ بازهٔ
        /// استفاده‌شدهٔ شیت‌های انتخاب‌شده تجمیع می‌شود. گزینه‌ها: ادغام بر اساس هدر و «ستون شیت مبدا».
        /// </summary>
        public static void MergeSheets()
        {
            dynamic book = Book();
            if (book == null) return;
            List<string> names = new List<string>();
            foreach (dynamic ws in book.Worksheets)
                if (Convert.ToInt32(ws.Visible) == -1) names.Add((string)ws.Name);
            if (names.Count < 2) { Msg.Info("حداقل دو شیت لازم است."); return; }

            using (MergeSheetsDialog dlg = new MergeSheetsDialog(names))
            {
                if (dlg.ShowDialog(new ExcelIO.Owner()) != DialogResult.OK) return;
                List<string> chosen = dlg.Chosen;
                bool byHeader = dlg.ByHeader;
                bool addSource = dlg.AddSource;

                // خواندن بازهٔ استفاده‌شدهٔ شیت‌های انتخاب‌شده.
                List<(string name, object[,] rows)> tables = new List<(string, object[,])>();
                foreach (string nm in chosen)
                {
                    dynamic sh = book.Worksheets[nm];
                    object val = sh.UsedRange.Value2;
                    // Value2 gives an array for a multi-cell range and a single value for one
                    // cell, which is wrapped as a one-by-one table; an empty sheet gives null and
                    // is left out.
                    if (val is object[,] arr) tables.Add((nm, arr));
                    else if (val != null) tables.Add((nm, new object[,] { { val } }));
                }
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    // Errors during the deferred write are shown as a message.
                    try { WriteMerged(tables, byHeader, addSource); }
                    catch (Exception ex) { Msg.Error("خطا: " + ex.Message); }
                });
            }
        }
    }
}
