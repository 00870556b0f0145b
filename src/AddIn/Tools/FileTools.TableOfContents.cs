/*
 * Builds an index sheet at the front of the workbook returned by Book(), reusing and clearing one
 * that already has the same name. It writes a title, a header row from row 3, and then one row per
 * other worksheet from row 4. Screen updating is turned off for the whole run and turned back on
 * in a finally block, so it is restored even if a step throws.
 */
using ExcelDna.Integration;
using System;

namespace TaldaLor.AddIn.Tools
{
    internal static partial class FileTools
    {
        public static void TableOfContents()
        {
            dynamic ws = Book();
            if (ws == null) return;
            App.ScreenUpdating = false;
            try
            {
                dynamic t = null;
                //یافتن شیت فهرست قبلی در صورت وجود
                try { t = ws.Worksheets["فهرست"]; } catch { }
                if (t == null)
                {
                    //تنظیم شیت جدید برای فهرست در قبل از شیت اول
                    t = ws.Worksheets.Add(Before: ws.Sheets[1]);
                    t.Name = "فهرست";
                }
                else
                {
                    //پاک کردن محتوای شیت فهرست قبلی
                    t.Cells.Clear();
                }
                try { t.DisplayRightToLeft = true; } catch { }
                //لیبل عنوان فایل اکسل
                t.Range("A1").Value2 = "فهرست شیت‌های " + (string)ws.Name;
                t.Range("A1").Font.Size = 15;
                t.Range("A1").Font.Bold = true;
                t.Range("A1").Font.Color = 7884319;
                //لیبل عناوین ستون‌های نمایش مشخصات شیت‌ها
                var header = new[] { "ردیف", "شیت", "ردیف‌های داده", "ستون‌ها", "وضعیت" };
                for (int i = 0; i < header.Length; i++) t.Cells[3, i + 1].Value2 = header[i];
                dynamic h = t.Range("A3:E3");
                h.Font.Bold = true;
                h.Interior.Color = 15986409;
                //سطر برای هر شیت
                var i1 = 4; var q = 1;
                // The index sheet is itself in this collection, so it is skipped by name; q
                // numbers only the listed sheets, and i1 is the row being written.
                foreach (dynamic w in ws.Worksheets)
                {
                    string nm = w.Name;
                    if (nm != "فهرست")
                    {
                        int visibility = Convert.ToInt32(w.Visible);
                        var usedRange = w.UsedRange;
                        t.Cells[i1, 1].Value2 = q++;
                        // -1 is Excel's xlSheetVisible, so both hidden and very hidden sheets take
                        // the plain-name branch.
                        if (visibility == -1)
                        {
                            // اتصال شیت به شیت فهرست
                            t.Hyperlinks.Add(t.Cells[i1, 2], "", "'" + nm.Replace("'", "''") + "'!A1", "رفتن به " + nm, nm);
                        }
                        else
                        {
                            //برای شیت پنهان فقط نام شیت درج می‌شود
                            t.Cells[i1, 2].Value2 = nm;
                        }
                        // This is the last used row minus one, treating row 1 as a header: a used
                        // range starting at row 1 with 10 rows gives 1 + 10 - 2 = 9. An empty
                        // sheet gives 0 through Math.Max.
                        t.Cells[i1, 3].Value2 = Math.Max(0, Convert.ToInt32(usedRange.Row) + Convert.ToInt32(usedRange.Rows.Count) - 2);
                        t.Cells[i1, 4].Value2 = Convert.ToInt32(usedRange.Columns.Count);
                        t.Cells[i1, 5].Value2 = (visibility == -1 ? "نمایان" : "پنهان");
                        i1++;
                    }
                }
                t.Columns("A:E").AutoFit();
                t.Range("C4:C" + i1.ToString()).NumberFormat = "#,##0";
                t.Activate();
                t.Range("A1").Select();
            }
            finally
            {
                App.ScreenUpdating = true;
            }
        }
    }
}
