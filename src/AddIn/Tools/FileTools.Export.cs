/*
 * Writes the selected sheets of the current workbook to a folder the user picks: one combined PDF
 * when mode is 1, one PDF per sheet when mode is 0, and one .xlsx per sheet for any other mode.
 * Two local helpers make names valid for the file system and choose a path that doesn't collide
 * with an existing file. The sheet list is taken from the active window before the folder dialog
 * opens. Screen updating is off during the export and is restored even if the export fails. Each
 * finished path is recorded so that the user can then be offered the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using TaldaLor.AddIn.UI;

namespace TaldaLor.AddIn.Tools
{
    internal static partial class FileTools
    {
        // ---------- خروجی ----------
        public static void Export(int mode)
        {
            // Replaces each character that is invalid in a file name with '-', so "Q1/Q2" becomes
            // "Q1-Q2".
            Func<string, string> safe = delegate(string h)
            {
                foreach (char c in Path.GetInvalidFileNameChars()) h = h.Replace(c, '-');
                return h.Trim();
            };
            // Adds " (k)" to the name, starting at 2, until no file has that name: if "Book.pdf"
            // exists this gives "Book (2).pdf", then "Book (3).pdf".
            Func<string, string> unique = delegate(string path)
            {
                string p = path;
                int k = 2;
                while (File.Exists(p)) p = Path.Combine(Path.GetDirectoryName(path),
                    Path.GetFileNameWithoutExtension(path) + " (" + k++ + ")" + Path.GetExtension(path));
                return p;
            };

            dynamic book = Book();
            if (book == null) return;
            List<dynamic> sheets = new List<dynamic>();
            foreach (var s in App.ActiveWindow.SelectedSheets) sheets.Add(s);
            if (sheets.Count == 0) return;

            string dir;
            using (FolderBrowserDialog fd = new FolderBrowserDialog { Description = "پوشهٔ ذخیرهٔ خروجی", ShowNewFolderButton = true })
            {
                try
                {
                    // An unsaved workbook has an empty path, so the dialog keeps its default
                    // folder.
                    string bookFolder = book.Path;
                    if (!string.IsNullOrEmpty(bookFolder)) fd.SelectedPath = bookFolder;
                }
                catch { }
                if (fd.ShowDialog(new ExcelIO.Owner()) != DialogResult.OK) return;
                dir = fd.SelectedPath;
            }

            string fileBase = Path.GetFileNameWithoutExtension((string)book.Name);
            List<string> done = new List<string>();

            App.ScreenUpdating = false;
            try
            {
                if (mode == 1)
                {
                    // همهٔ شیت‌ها در یک فایل PDF
                    string full = unique(Path.Combine(dir, safe(fileBase) + ".pdf"));
                    // Exports only the active sheet object, with the sheet selection left as it
                    // is.
                    App.ActiveSheet.ExportAsFixedFormat(0, full);
                    done.Add(full);
                }
                else
                {
                    dynamic first = sheets[0];
                    // Selecting one sheet replaces the group selection, so each later export
                    // covers its own sheet.
                    if (sheets.Count > 1) first.Select();
                    foreach (dynamic s in sheets)
                    {
                        string sn = s.Name;
                        if (mode == 0)
                        {
                            string full = unique(Path.Combine(dir, safe(fileBase + " - " + sn) + ".pdf"));
                            s.ExportAsFixedFormat(0, full);
                            done.Add(full);
                        }
                        else
                        {
                            string full = unique(Path.Combine(dir, safe(sn) + ".xlsx"));
                            // Copy with no target creates a new workbook, which becomes the active
                            // one that is read next.
                            s.Copy();
                            dynamic wb = App.ActiveWorkbook;
                            App.DisplayAlerts = false;
                            // 51 is the xlsx format, and alerts stay off only during the save.
                            try { wb.SaveAs(full, 51); }
                            finally { App.DisplayAlerts = true; }
                            wb.Close(false);
                            done.Add(full);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Files already written stay in the list, so the prompt below still reports them.
                Msg.Error("خطا در ساخت خروجی: " + ex.Message);
            }
            finally { App.ScreenUpdating = true; }

            if (done.Count > 0 && Confirm(string.Format("{0} فایل ساخته شد در:\n{1}\n\nپوشه باز شود؟", done.Count, dir)))
            {
                try { System.Diagnostics.Process.Start("explorer.exe", dir); } catch { }
            }
        }
    }
}
