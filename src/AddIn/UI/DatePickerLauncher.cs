/*
 * Opens a Persian date picker for the active cell and writes the chosen result into the whole
 * selection. Show reads the cell's value to seed the picker, works out a screen anchor near the
 * cell or the mouse, and shows the picker modally, with the spreadsheet's main window as owner
 * when its handle is known. IsOpen is true only while that dialog is up. The result is written
 * later, in a queued macro, to every area of the selection: a Jalali text, a date serial with a
 * Persian display format, or cleared contents.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using TaldaLor.Core;

namespace TaldaLor.AddIn.UI
{
    /// <summary>
    /// نمایش تقویم شمسی کنار سلول فعال و نوشتن تاریخ انتخاب‌شده در محدودهٔ انتخاب.
    /// </summary>
    internal static class DatePickerLauncher
    {
        /// <summary>در مدتی که پنجرهٔ تقویم باز است درست است.</summary>
        public static bool IsOpen { get; private set; }

        // ------------------------------------------------------------------
        // ---------------------------- User32 ----------------------------
        // ------------------------------------------------------------------
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT r);

        /// <summary>
        /// Matches the Win32 RECT layout that GetWindowRect fills with the window's screen edges in
        /// pixels.
        /// </summary>
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// فرم را روی سلولِ فعال باز می‌کند. اگر <paramref name="fromContextMenu"/>
        /// درست باشد، پنجره کنار نشانگر ماوس باز می‌شود.
        /// </summary>
        public static void Show(bool fromContextMenu = false,
            Point? anchorOverride = null)
        {
            // -------- تشخیص سلول --------
            dynamic app = ExcelDnaUtil.Application;
            dynamic cell;
            // A null active cell and a throwing property both end in the same message and an early
            // return.
            try { cell = app.ActiveCell; if (cell == null) throw new Exception(); }
            catch { SelectionTools.Info("اول یک سلول را انتخاب کنید."); return; }

            // Defaults to today with hasSeed false, so the picker can tell a fallback date from
            // one read from the cell.
            DateTime seed = DateTime.Today;
            bool hasSeed = false;
            try
            {
                object v = cell.Value2;
                string s = v as string;
                // Text is parsed only when TrySplit accepts it, and the Jalali date is then
                // converted to Gregorian for the picker.
                if (s != null && DateInput.TrySplit(s, out _, out _, out _))
                {
                    JDate jd = DateInput.ParseJalali(s);
                    seed = jd.ToGregorian();
                    hasSeed = true;
                }
                else if (v is double d && d >= 1 && d < 2958466)
                {
                    seed = DateInput.SerialToDate(d);
                    hasSeed = true;
                }
            }
            catch { /* سلول خالی یا فرمول خطا */ }

            // -------- صفحهٔ پنجره و آنکر --------
            IntPtr excelHwnd = IntPtr.Zero;
            try { excelHwnd = new IntPtr((long)Convert.ToInt64(app.Hwnd)); } catch { }
            // An explicit anchor wins; otherwise the cursor is used for the context menu and the
            // computed cell corner for every other call.
            Point anchor = anchorOverride
                ?? (fromContextMenu ? Cursor.Position : CellAnchor(app, cell, excelHwnd));

            Win32Window owner = excelHwnd != IntPtr.Zero
                ? new Win32Window(excelHwnd) : null;

            // The finally block resets the flag even if Pick throws.
            IsOpen = true;
            PickResult res;
            try
            {
                res = PersianDatePickerForm.Pick(owner, seed, hasSeed, anchor);
            }
            finally { IsOpen = false; }

            // Cancel writes nothing; Date and Clear both go on to Write.
            if (res.Kind == PickKind.Cancel) return;

            // نوشتن در سلول‌ها باید در بافت ماکروی اکسل انجام شود
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                // Errors inside the queued macro are shown as a message, because nothing outside
                // the callback could catch them.
                try { Write(res); }
                catch (Exception ex) { SelectionTools.Info("خطا در نوشتن تاریخ: " + ex.Message); }
            });
        }

        // نقطهٔ زیر گوشهٔ سلول روی صفحه، با درنظرگرفتن زوم، DPI و جهت راست‌به‌چپ
        private static Point CellAnchor(dynamic app, dynamic cell, IntPtr excelHwnd)
        {
            Rectangle excel = Rectangle.Empty;
            // If the handle is unknown or the call fails, excel stays empty and any computed point
            // is accepted.
            if (excelHwnd != IntPtr.Zero && GetWindowRect(excelHwnd, out RECT r))
                excel = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);

            try
            {
                dynamic win = app.ActiveWindow;
                dynamic pane = win.ActivePane;
                double zoom = Convert.ToDouble(win.Zoom) / 100.0;
                float dpi;
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    dpi = g.DpiX;
                // Pixels per point. For example, 100% zoom at 96 DPI gives about 1.333, and 150%
                // zoom at 144 DPI gives 3.0.
                double ppt = zoom * dpi / 72.0;

                int originX = Convert.ToInt32(pane.PointsToScreenPixelsX(0));
                int originY = Convert.ToInt32(pane.PointsToScreenPixelsY(0));

                double cellLeft = Convert.ToDouble(cell.Left);
                double cellTop = Convert.ToDouble(cell.Top);
                double cellWidth = Convert.ToDouble(cell.Width);
                double cellHeight = Convert.ToDouble(cell.Height);

                dynamic vis = win.VisibleRange;
                double vLeft = Convert.ToDouble(vis.Left);
                double vTop = Convert.ToDouble(vis.Top);
                bool rtl = Convert.ToBoolean(win.DisplayRightToLeft);

                // This is the cell's bottom edge: with cellTop 45, vTop 15, height 15 and ppt
                // 1.333, y is originY + 60.
                int y = originY + (int)((cellTop - vTop + cellHeight) * ppt);
                // Left to right, x is the cell's right edge. Right to left, x moves leftward from
                // the origin by the cell's offset, with no width added.
                int x = rtl
                    ? originX - (int)((cellLeft - vLeft) * ppt)
                    : originX + (int)((cellLeft - vLeft + cellWidth) * ppt);

                Point p = new Point(x, y);
                // A point outside the spreadsheet window counts as a failure and falls through to
                // the fallback below.
                if (excel.IsEmpty || excel.Contains(p)) return p;
            }
            catch { /* ادامه به جایگزین */ }
            // Without a window rectangle the cursor is used; otherwise the point is 160 pixels
            // right of the window's centre and a third of the way down.
            return excel.IsEmpty ? Cursor.Position
                : new Point(excel.Left + excel.Width / 2 + 160, excel.Top + excel.Height / 3);
        }

        // ------------------------------------------------------------------
        // -------------------------- نوشتن تاریخ -------------------------
        // ------------------------------------------------------------------
        private static void Write(PickResult r)
        {
            dynamic app = ExcelDnaUtil.Application;
            dynamic sel = app.Selection;
            const int MaxCells = 100_000;
            // More than 100,000 cells shows a message and writes nothing, which caps the size of
            // the value array.
            if (Convert.ToInt64(sel.CountLarge) > MaxCells)
            { SelectionTools.Info("محدودهٔ انتخاب‌شده خیلی بزرگ است."); return; }

            // مرجع انتخاب فعلی؛ شناسهٔ شیت از آن گرفته می‌شود
            ExcelReference selRef =
                (ExcelReference)XlCall.Excel(XlCall.xlfSelection);

            // For Clear these stay null and 0 and are never read.
            string jalaliText = null;
            double serial = 0;
            if (r.Kind == PickKind.Date)
            {
                JDate jd = JalaliCalendar.FromGregorian(r.Date);
                jalaliText = DateInput.FormatSlash(jd.Year, jd.Month, jd.Day, true);
                serial = r.Date.ToOADate();
            }

            foreach (dynamic area in sel.Areas)
            {
                // Area positions are one-based and ExcelReference is zero-based. For example, B3
                // spanning 2 rows by 3 columns gives rows 2 to 3 and columns 1 to 3.
                int row = (int)(area.Row - 1);
                int col = (int)(area.Column - 1);
                int rows = (int)area.Rows.Count;
                int cols = (int)area.Columns.Count;

                if (r.Kind == PickKind.Clear)
                { area.ClearContents(); continue; }

                // نوشتن همه سلول‌ها در یک فراخوانی به‌جای سلول‌به‌سلول؛ سریع‌تر است.
                object[,] values = new object[rows, cols];
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                        values[i, j] = r.AsRealDate ? (object)serial : jalaliText;
                // selRef supplies only the sheet id, so every area is written on the selection's
                // sheet.
                new ExcelReference(row, row + rows - 1, col, col + cols - 1, selRef.SheetId)
                    .SetValue(values);

                // A display format is applied only to real dates; Jalali text is left as written.
                if (r.AsRealDate)
                {
                    try
                    {
                        // قالب نمایشی شمسی به‌صورت نمای سلول؛ مقدار همچنان تاریخ میلادی است
                        area.NumberFormat = SelectionTools.ShamsiFormat;
                    }
                    catch
                    {
                        // Used when the locale-tagged format is rejected, so the serial still
                        // shows as a slash-separated date.
                        area.NumberFormat = "yyyy/mm/dd";
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        private sealed class Win32Window : System.Windows.Forms.IWin32Window
        {
            public Win32Window(IntPtr h) { Handle = h; }
            public IntPtr Handle { get; }
        }
    }
}
