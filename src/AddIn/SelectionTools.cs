/*
 * Runs the add-in's menu commands that act on the selected cells, turning Jalali text into Excel
 * dates and back, fixing Arabic letters and converting numeric text. Each convert command goes
 * through Run, which asks the user first and then queues the work onto Excel's macro context.
 * ForEachConstant does the shared walk: it finds the constant cells of one value kind, hands each
 * value to a per-command converter and writes back only what changed. Every dialog is
 * right-aligned with right-to-left reading for Persian text, and the function-sheet and About
 * commands reuse the same dialog helpers.
 */
using System;
using System.Globalization;
using ExcelDna.Integration;
using TaldaLor.Core;

namespace TaldaLor.AddIn
{
    /// <summary>
    /// Tools that work on the cells the user has selected.
    ///
    /// The convert commands ask for confirmation first, because the values they
    /// write cannot be undone with Ctrl+Z.
    /// </summary>
    internal static class SelectionTools
    {
        /// <summary>Jalali date, shown and stored as yyyy/mm/dd.</summary>
        public const string ShamsiFormat = "[$-fa-IR,16]yyyy/mm/dd;@";

        /// <summary>
        /// Shows an informational dialog with a single OK button; it is also used to report the
        /// result of each convert command.
        /// </summary>
        public static void Info(string text)
        {
            System.Windows.Forms.MessageBox.Show(text, "TaldaLor",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Asterisk,
                System.Windows.Forms.MessageBoxDefaultButton.Button1,
                System.Windows.Forms.MessageBoxOptions.RightAlign | System.Windows.Forms.MessageBoxOptions.RtlReading);
        }

        private static void Warn(string text)
        {
            System.Windows.Forms.MessageBox.Show(text, "TaldaLor",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Exclamation,
                System.Windows.Forms.MessageBoxDefaultButton.Button1,
                System.Windows.Forms.MessageBoxOptions.RightAlign | System.Windows.Forms.MessageBoxOptions.RtlReading);
        }

        /// <summary>
        /// Appends a fixed warning that the change cannot be undone, and returns true only when the
        /// user presses OK.
        /// </summary>
        private static bool Confirm(string text)
        {
            return System.Windows.Forms.MessageBox.Show(
                text + "\n\nاین کار با Undo (Ctrl+Z) برنمی‌گردد. ادامه می‌دهید؟",
                "TaldaLor",
                System.Windows.Forms.MessageBoxButtons.OKCancel,
                System.Windows.Forms.MessageBoxIcon.Question,
                System.Windows.Forms.MessageBoxDefaultButton.Button1,
                System.Windows.Forms.MessageBoxOptions.RightAlign | System.Windows.Forms.MessageBoxOptions.RtlReading)
                == System.Windows.Forms.DialogResult.OK;
        }

        /// <summary>
        /// Values of Excel's XlCellType and XlSpecialCellsValue enums, passed straight to
        /// SpecialCells.
        /// </summary>
        private const int xlCellTypeConstants = 2;
        private const int xlTextValues = 2;
        private const int xlNumbers = 1;

        /// <summary>
        /// Fetched again on every use rather than cached, so each call sees Excel's current
        /// Application object.
        /// </summary>
        private static dynamic App { get { return ExcelDnaUtil.Application; } }

        /// <summary>
        /// Applies <paramref name="convert"/> to every constant cell in the selection
        /// that holds one of the given value types. Returns the count changed, or -1
        /// when there is no usable selection.
        /// </summary>
        private static int ForEachConstant(int valueTypes, Func<object, object, object> convert, string afterFormat = null)
        {
            dynamic selection;
            // Reading Address makes the dynamic call throw when the current selection has no
            // Address, so the user gets a warning instead of a failure later on.
            try { selection = App.Selection; object address = selection.Address; }
            catch { Warn("اول چند سلول را انتخاب کنید."); return -1; }

            dynamic constants;
            // SpecialCells throws when nothing of the requested kind exists; returning 0 rather
            // than -1 lets Run report that nothing was found.
            try { constants = selection.SpecialCells(xlCellTypeConstants, valueTypes); }
            catch { return 0; } // nothing of that kind in the selection
            // SpecialCells on a one-cell selection searches the whole sheet, so the result is cut
            // back to that cell.
            if (Convert.ToInt64(selection.Cells.CountLarge) == 1 && (constants = App.Intersect(selection, constants)) == null) return 0;

            IntPtr sheetId = ((ExcelReference)XlCall.Excel(XlCall.xlfSelection)).SheetId;
            int changed = 0;

            // Screen updating is off while the cells change and is always turned back on.
            App.ScreenUpdating = false;
            try
            {
                // SpecialCells can return several separate blocks, so each area is read as one
                // block through Value2.
                foreach (var area in constants.Areas)
                {
                    int firstRow = area.Row;
                    int firstColumn = area.Column;
                    int rows = area.Rows.Count;
                    int columns = area.Columns.Count;
                    object values = area.Value2;
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < columns; c++)
                        {
                            // A one-cell area gives a scalar Value2 instead of a 1-based array, so
                            // the same value serves for the only r and c.
                            object value = values is object[,] grid ? grid[r + 1, c + 1] : values;
                            if (value == null) continue;
                            object replacement;
                            // Any exception from the converter skips just that cell, for example
                            // text that double.Parse rejects in TextToNumber.
                            try { replacement = convert(value, area.Cells[r + 1, c + 1]); }
                            catch { continue; }
                            // Unchanged results are neither written nor counted; text with no
                            // Arabic letters comes back equal from FixYeKe and is skipped.
                            if (replacement == null || Equals(replacement, value)) continue;

                            // ExcelReference is zero-based while Row and Column are one-based: an
                            // area at B3 (row 3, column 2) with r=0, c=1 gives row 2, column 2,
                            // which is C3.
                            ExcelReference target = new ExcelReference(firstRow - 1 + r, firstRow - 1 + r, firstColumn - 1 + c, firstColumn - 1 + c, sheetId);
                            target.SetValue(replacement);
                            if (afterFormat != null)
                            {
                                // If Excel rejects the locale-tagged format, a plain yyyy/mm/dd
                                // format is set instead so the new serial still reads as a date.
                                try { area.Cells[r + 1, c + 1].NumberFormat = afterFormat; }
                                catch { area.Cells[r + 1, c + 1].NumberFormat = "yyyy/mm/dd"; }
                            }
                            changed++;
                        }
                    }
                }
            }
            finally
            {
                App.ScreenUpdating = true;
            }
            return changed;
        }

        private static void Run(string confirmText, Func<int> work, string doneText)
        {
            // The confirmation is asked before anything is queued; on Cancel nothing runs.
            if (!Confirm(confirmText)) return;
            // Deferred onto the macro thread, where writing to cells is allowed.
            ExcelAsyncUtil.QueueAsMacro(delegate
            {
                try
                {
                    int changed = work();
                    // A result of -1 means ForEachConstant has already warned, so no further
                    // message is shown; 0 gives the nothing-found message and any other count
                    // fills doneText.
                    if (changed >= 0)
                        Info(changed == 0 ? "سلولی برای تغییر پیدا نشد." : string.Format(doneText, changed));
                }
                catch (Exception exception)
                {
                    Warn("خطا: " + exception.Message);
                }
            });
        }

        // ------------------------------------------------------------------
        // Menu commands
        // ------------------------------------------------------------------

        public static void InsertToday()
        {
            // Only queues the command onto the macro context; the date itself is produced by
            // Commands.InsertJalaliDate.
            ExcelAsyncUtil.QueueAsMacro(Commands.InsertJalaliDate);
        }

        public static void TextToDate()
        {
            Run(
                "تاریخ‌های شمسی متنی در سلول‌های انتخاب‌شده به تاریخ واقعی اکسل تبدیل می‌شوند (برای مرتب‌سازی، فیلتر و PivotTable).",
                delegate
                {
                    return ForEachConstant(xlTextValues, delegate(object value, object cell)
                    {
                        string text = value as string;
                        // TrySplit serves only as a gate for date-shaped text; its three parts are
                        // thrown away and the whole text is parsed again.
                        if (text == null || !DateInput.TrySplit(text, out _, out _, out _)) return null;
                        // Writes the OA serial number, and ShamsiFormat is then applied to the
                        // cell so the serial displays as a Jalali date.
                        return DateInput.ParseJalali(text).ToGregorian().ToOADate();
                    }, ShamsiFormat);
                },
                "{0} سلول به تاریخ واقعی تبدیل شد.");
        }

        public static void DateToText()
        {
            Run(
                "تاریخ‌های واقعی اکسل در سلول‌های انتخاب‌شده به متن شمسی (مثل 1403/05/12) تبدیل می‌شوند.",
                delegate
                {
                    return ForEachConstant(xlNumbers, delegate(object value, object cell)
                    {
                        // Only double values in cells whose number format looks like a date are
                        // converted; plain numbers are left alone.
                        if (!(value is double) || !LooksLikeDateFormat((string)Convert.ToString(((dynamic)cell).NumberFormat)))
                            return null;
                        JDate date = JalaliCalendar.FromGregorian(DateInput.SerialToDate((double)value));
                        return DateInput.FormatSlash(date.Year, date.Month, date.Day, true);
                    });
                },
                "{0} سلول به متن شمسی تبدیل شد.");
        }

        /// <summary>
        /// Sets the format on the whole selection in one call, and any failure is taken to mean the
        /// calendar format is unsupported.
        /// </summary>
        public static void ApplyShamsiFormat()
        {
            try
            {
                App.Selection.NumberFormat = ShamsiFormat;
            }
            catch
            {
                Warn("نسخهٔ اکسل شما قالب تقویم شمسی را پشتیبانی نمی‌کند.\nبه‌جای آن از تابع J_JALALDATE استفاده کنید.");
            }
        }

        public static void FixYeKe()
        {
            Run(
                "حروف «ي» و «ك» عربی در متن سلول‌های انتخاب‌شده به «ی» و «ک» فارسی تبدیل می‌شوند.",
                delegate
                {
                    return ForEachConstant(xlTextValues, delegate(object value, object cell)
                    {
                        string text = value as string;
                        if (text == null) return null;
                        System.Text.StringBuilder fixed_ = new System.Text.StringBuilder(text.Length);
                        foreach (char character in text)
                            fixed_.Append(character == 'ي' || character == 'ى' ? 'ی' : character == 'ك' ? 'ک' : character);
                        return fixed_.ToString();
                    });
                },
                "{0} سلول اصلاح شد.");
        }

        public static void TextToNumber()
        {
            Run(
                "اعدادی که به‌صورت متن ذخیره شده‌اند (مثل «۱۲۳٬۴۵۶») به عدد واقعی تبدیل می‌شوند.",
                delegate
                {
                    return ForEachConstant(xlTextValues, delegate(object value, object cell)
                    {
                        string text = value as string;
                        // Any slash rules the text out, so date strings are left for TextToDate.
                        if (text == null || text.IndexOf('/') >= 0) return null; // that one is a date
                        // The text is normalised by ToNumberString and then parsed
                        // culture-independently; a parse failure skips the cell.
                        return double.Parse(PersianNumberWords.ToNumberString(text), CultureInfo.InvariantCulture);
                    });
                },
                "{0} سلول به عدد تبدیل شد.");
        }

        private static bool LooksLikeDateFormat(string fmt)
        {
            if (string.IsNullOrEmpty(fmt) || fmt == "General") return false;
            string lower = fmt.ToLowerInvariant();
            // Treats a format as date-like if it has yy, or both d and m: "d-mmm" and "yyyy/mm/dd"
            // pass, while "0.00" and "mm:ss" do not.
            return lower.Contains("yy") || (lower.Contains("d") && lower.Contains("m"));
        }

        public static void WriteFunctionSheet()
        {
            ExcelAsyncUtil.QueueAsMacro(delegate
            {
                try
                {
                    dynamic workbook = App.ActiveWorkbook;
                    // With no workbook open, a new one is created to hold the sheet.
                    if (workbook == null) workbook = App.Workbooks.Add();
                    dynamic sheet = workbook.Worksheets.Add();
                    try { sheet.Name = "راهنمای توابع TaldaLor"; }
                    catch { /* the name is already taken; keep the default one */ }

                    // RTL sheet: the catalogue is Persian and the columns are read right to left.
                    sheet.DisplayRightToLeft = true;

                    string[][] catalogue = FunctionCatalog.Items;
                    int width = FunctionCatalog.Header.Length;
                    // One header row plus one row per item; every item must have at least
                    // Header.Length entries, or the indexing throws and the catch shows it.
                    object[,] rows = new object[catalogue.Length + 1, width];
                    for (int column = 0; column < width; column++) rows[0, column] = FunctionCatalog.Header[column];
                    for (int item = 0; item < catalogue.Length; item++)
                        for (int column = 0; column < width; column++) rows[item + 1, column] = catalogue[item][column];

                    ExcelReference anchor = (ExcelReference)XlCall.Excel(XlCall.xlfActiveCell);
                    // Worksheets.Add makes the new sheet active, so the active cell's SheetId
                    // points at it and the block is written from A1.
                    ExcelReference target = new ExcelReference(0, catalogue.Length, 0, width - 1, anchor.SheetId);
                    target.SetValue(rows);

                    // Styles the header cells and fits the column widths to the text.
                    dynamic range = sheet.Range("A1:F1");
                    range.Font.Bold = true;
                    range.Font.Color = 0x00FFFFFF;
                    range.Interior.Color = 0x00784E1F; // #1F4E78 in BGR order
                    sheet.Columns("A:F").AutoFit();
                    sheet.Range("A1").Select();
                }
                catch (Exception exception)
                {
                    Warn("خطا: " + exception.Message);
                }
            });
        }

        public static void About()
        {
            // Shows Major.Minor.Build and leaves out the revision part.
            Version version = typeof(SelectionTools).Assembly.GetName().Version;
            Info("TaldaLor برای اکسل"
                + "\nنسخه " + version.Major + "." + version.Minor + "." + version.Build
                + "\n" + Licensing.LicenseManager.StatusText
                + "\n\nتوابع شمسی، ابزارهای حسابداری و پاکسازی داده"
                + "\n\nexcel-tools.example"
                + "\nvideos.example/@excel-tools"
                + "\nsocial.example/excel-tools");
        }
    }
}
