/*
 * Builds an index sheet at the front of the workbook returned by Book(), reusing and clearing one
 * that already has the same name. It writes a title, a header row from row 3, and then one row per
 * other worksheet from row 4. Screen updating is turned off for the whole run and turned back on
 * in a finally block, so it is restored even if a step throws.
 */
using System;

namespace TaldaLor.AddIn.Tools
{
    internal static partial class FileTools
    {
        public static void TableOfContents()
        {
            dynamic book = Book();
            if (book == null) return;
            App.ScreenUpdating = false;
            try
            {
                dynamic indexSheet = null;
                //یافتن شیت فهرست قبلی در صورت وجود
                try { indexSheet = book.Worksheets["فهرست"]; } catch { }
                if (indexSheet == null)
                {
                    //تنظیم شیت جدید برای فهرست در قبل از شیت اول
                    indexSheet = book.Worksheets.Add(Before: book.Sheets[1]);
                    indexSheet.Name = "فهرست";
                }
                else
                {
                    //پاک کردن محتوای شیت فهرست قبلی
                    indexSheet.Cells.Clear();
                }
                try { indexSheet.DisplayRightToLeft = true; } catch { }
                //لیبل عنوان فایل اکسل
                indexSheet.Range("A1").Value2 = "فهرست شیت‌های " + (string)book.Name;
                indexSheet.Range("A1").Font.Size = 15;
                indexSheet.Range("A1").Font.Bold = true;
                indexSheet.Range("A1").Font.Color = 7884319;
                //لیبل عناوین ستون‌های نمایش مشخصات شیت‌ها
                var header = new[] { "ردیف", "شیت", "ردیف‌های داده", "ستون‌ها", "وضعیت" };
                for (int i = 0; i < header.Length; i++) indexSheet.Cells[3, i + 1].Value2 = header[i];
                dynamic h = indexSheet.Range("A3:E3");
                h.Font.Bold = true;
                h.Interior.Color = 15986409;
                //سطر برای هر شیت
                var row = 4; var number = 1;
                // The index sheet is itself in this collection, so it is skipped by name; number
                // counts only the listed sheets, and row is the row being written.
                foreach (dynamic w in book.Worksheets)
                {
                    string nm = w.Name;
                    if (nm != "فهرست")
                    {
                        int visibility = Convert.ToInt32(w.Visible);
                        var usedRange = w.UsedRange;
                        indexSheet.Cells[row, 1].Value2 = number++;
                        // -1 is Excel's xlSheetVisible, so both hidden and very hidden sheets take
                        // the plain-name branch.
                        if (visibility == -1)
                        {
                            // اتصال شیت به شیت فهرست
                            indexSheet.Hyperlinks.Add(indexSheet.Cells[row, 2], "", "'" + nm.Replace("'", "''") + "'!A1", "رفتن به " + nm, nm);
                        }
                        else
                        {
                            //برای شیت پنهان فقط نام شیت درج می‌شود
                            indexSheet.Cells[row, 2].Value2 = nm;
                        }
                        // This is the last used row minus one, treating row 1 as a header: a used
                        // range starting at row 1 with 10 rows gives 1 + 10 - 2 = 9. An empty
                        // sheet gives 0 through Math.Max.
                        indexSheet.Cells[row, 3].Value2 = Math.Max(0, Convert.ToInt32(usedRange.Row) + Convert.ToInt32(usedRange.Rows.Count) - 2);
                        indexSheet.Cells[row, 4].Value2 = Convert.ToInt32(usedRange.Columns.Count);
                        indexSheet.Cells[row, 5].Value2 = (visibility == -1 ? "نمایان" : "پنهان");
                        row++;
                    }
                }
                indexSheet.Columns("A:E").AutoFit();
                indexSheet.Range("C4:C" + row.ToString()).NumberFormat = "#,##0";
                indexSheet.Activate();
                indexSheet.Range("A1").Select();
            }
            finally
            {
                App.ScreenUpdating = true;
            }
        }
    }
}
