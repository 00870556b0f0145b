/*
 * Shows a clickable calendar icon inside the Excel cell under the mouse whenever that cell holds a
 * Solar Hijri date. A 150 ms WinForms timer drives Tick, which checks that Excel is in front,
 * reads the range under the cursor through ActiveWindow.RangeFromPoint, classifies it, measures
 * the cell's screen rectangle by probing pixels, and places the icon window there. The static
 * fields currentKey, currentCell and currentRange link the icon on screen to OnIconClicked, and
 * Hide clears them. Status, LastError and Ticks record every pass for the Diagnostics text.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;
using TaldaLor.Core;

namespace TaldaLor.AddIn.UI
{
    /// <summary>
    /// نشان‌گر ماوس روی هر سلولی با تاریخ شمسی → آیکون تقویم داخل سلول.
    /// تشخیص «تاریخ شمسی» با متن سلول یا قالب نمایش عددی fa-IR.
    /// فقط وقتی اکسل پنجرهٔ جلوست کار می‌کند، با تایمر کند (150ms).
    /// پنجرهٔ آیکون بدون گرفتن فوکوس نمایش داده می‌شود.
    /// </summary>
    internal static class HoverIconService
    {
        /// <summary>
        /// A WinForms timer raises Tick on the thread that created it, so every COM call to Excel
        /// stays on that thread. Null means stopped, which is what Running reports.
        /// </summary>
        static System.Windows.Forms.Timer timer;
        static HoverIconWindow icon;
        /// <summary>
        /// Starting at int.MinValue means the first tick is never treated as an unmoved cursor.
        /// </summary>
        static Point lastCursor = new Point(int.MinValue, int.MinValue);

        static string currentKey;       // "کتاب|برگه|آدرس سلول" وقتی آیکون نمایش داده است
        static Rectangle currentCell;
        /// <summary>
        /// The COM range under the visible icon, kept so that a click can select it. Hide clears
        /// it.
        /// </summary>
        static dynamic currentRange;
        /// <summary>
        /// Counts consecutive ticks in which the cursor has not moved.
        /// </summary>
        static int idleTicks;

        /// <summary>آخرین وضعیت تشخیص (روی ربن: تطابق تاریخ شمسی).</summary>
        public static string Status = "هنوز بررسی نشده";
        public static string LastError;
        public static long Ticks;
        static string lastFgClass = "";

        /// <summary>مانیتورها دارای مقیاس بندی متفاوت (مثلاً 125% و 100%)؛ پنجرهٔ الحاقی باید با مختصات فیزیکی ماوس همسان باشد، نه منطقی.</summary>
        sealed class DpiScope : IDisposable
        {
            readonly IntPtr old;
            readonly bool ok;
            [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr ctx);
            public DpiScope()
            {
                // For the lifetime of the scope, switches the calling thread's DPI awareness so
                // that Cursor.Position and window bounds are in the same physical pixels. If the
                // function is unavailable, the call throws and the scope does nothing.
                try { old = SetThreadDpiAwarenessContext(new IntPtr(-4)); ok = old != IntPtr.Zero; } // per-monitor-v2
                catch { ok = false; }
            }
            /// <summary>
            /// The previous context is restored only when the switch succeeded. Nested scopes
            /// (Tick, then ShowIcon) each restore what they found.
            /// </summary>
            public void Dispose() { if (ok) { try { SetThreadDpiAwarenessContext(old); } catch { } } }
        }

        public static bool Running { get { return timer != null; } }

        public static string Diagnostics
        {
            get
            {
                return "سرویس: " + (Running ? "در حال اجرا" : "اجرا نشده")
                    + "  ·  تعداد بررسی: " + Ticks.ToString("N0") + "\n"
                    + "آخرین بررسی روی اکسل: " + Status + "\n"
                    + (string.IsNullOrEmpty(LastError) ? "" : "آخرین خطا: " + LastError);
            }
        }

        public static bool Enabled
        {
            get { return PickerSettings.HoverIcon; }
            set
            {
                PickerSettings.HoverIcon = value;
                // A failure to start is stored in LastError instead of being thrown to the caller.
                if (value) { try { Start(); } catch (Exception ex) { LastError = ex.Message; } }
                else Hide();
            }
        }

        public static void Start()
        {
            // Repeated calls are ignored, so only one timer ever exists.
            if (timer != null) return;
            timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += delegate { Tick(); };
            timer.Start();
        }

        public static void Stop()
        {
            // Forgets the cell under the icon, so a later Start shows the icon there again.
            Hide();
            if (timer != null) { timer.Stop(); timer.Dispose(); timer = null; }
            // The next ShowIcon recreates the icon window on demand.
            if (icon != null) { icon.Dispose(); icon = null; }
        }

        static void Hide()
        {
            if (icon != null && icon.Visible) icon.Hide();
            // Clearing currentKey makes the next tick over the same cell run detection again.
            currentKey = null; currentRange = null;
        }

        static void Tick()
        {
            Ticks++;
            if (!PickerSettings.HoverIcon) { Status = "خاموش است"; if (icon != null && icon.Visible) Hide(); return; }
            // While the date picker is open, the icon is hidden and nothing is probed.
            if (DatePickerLauncher.IsOpen) { if (icon != null && icon.Visible) Hide(); return; }

            using (new DpiScope())
            {
                Point cursor = Cursor.Position;
                // Keeps the icon still while the user moves onto it to click.
                if (icon != null && icon.Visible && icon.Bounds.Contains(cursor)) return; // موس روی خود آیکون

                // فقط وقتی پنجرهٔ جلو اکسل است؛ در غیر این صورت آیکون پنهان می‌شود.
                if (!IsExcelForeground())
                {
                    Hide();
                    return;
                }

                // At 150 ms per tick, an unmoved cursor still passes every fourth tick (about 600
                // ms), so edits or scrolling under a still mouse are picked up. idleTicks counts
                // 1, 2, 3 and returns; the fourth tick continues.
                if (cursor == lastCursor)
                {
                    // ماوس حرکت نکرده؛ هر چند تیک یک‌بار دوباره بررسی می‌شود.
                    if (++idleTicks < 4) return;
                }
                lastCursor = cursor;
                idleTicks = 0;

                try
                {
                    dynamic app = ExcelDnaUtil.Application;
                    var win = app.ActiveWindow;
                    if (win == null) { Status = "پنجرهٔ فعال اکسل پیدا نشد"; Hide(); return; }

                    string key = KeyAt(win, cursor);
                    if (key == null)
                    {
                        Status = "زیر ماوس (" + cursor.X + "," + cursor.Y + ") سلولی نیست"; Hide(); return;
                    }
                    // The key and the stored rectangle must both match. Under the same address but
                    // outside the old rectangle, the cell is measured again.
                    if (key == currentKey && currentCell.Contains(cursor)) return; // همان سلول؛ آیکون قبلی کنار جایی که هست می‌ماند

                    // Fetched again as a range object for classification and kept as currentRange.
                    object cellRange = win.RangeFromPoint(cursor.X, cursor.Y);
                    string why;
                    if (!LooksLikeJalaliDate(cellRange, out why))
                    {
                        Status = key + " — " + why; // متن دلیل عدم تطابق (چند سلول / عدد / قالب میلادی / خالی)
                        Hide(); return;
                    }

                    Rectangle cell = CellRect(win, cursor, key);
                    // A measurement under 8 px in either direction is treated as a failed probe.
                    if (cell.Width < 8 || cell.Height < 8) { Status = key + " — اندازهٔ سلول درست پیدا نشد " + cell; Hide(); return; }

                    bool rtl = false;
                    // If reading DisplayRightToLeft fails, the layout stays left-to-right.
                    try { rtl = Convert.ToBoolean(win.DisplayRightToLeft); } catch { }

                    // Set before ShowIcon, so a click already sees the new range.
                    currentKey = key; currentCell = cell; currentRange = cellRange;
                    ShowIcon(cell, rtl);
                    Status = key + " — آیکون نمایش داده شد در " + icon.Bounds;
                }
                catch (Exception ex)
                {
                    LastError = ex.GetType().Name + ": " + ex.Message;
                    Status = "خطا: " + LastError;
                    Hide();
                }
            }
        }

        /// <summary>
        /// «تست دستی»: به‌جای ردگیری ماوس، آیکون را برای ۴ ثانیه وسط صفحه نمایش می‌دهد و گزارش می‌کند
        /// که سلول فعال تاریخ شمسی تشخیص داده می‌شود یا نه.
        /// </summary>
        public static string TestOnActiveCell()
        {
            try
            {
                using (new DpiScope())
                {
                dynamic app = ExcelDnaUtil.Application;
                dynamic cell = app.ActiveCell;
                string why;
                bool isDate = LooksLikeJalaliDate(cell, out why);

                Point p = new Point(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / 2, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height / 2);
                // Uses a fixed 120×22 box at the primary screen centre. ShowIcon makes the icon at
                // most max(12, 20) = 20 px, placed 2 px from the box's right edge.
                ShowIcon(new Rectangle(p.X - 60, p.Y - 10, 120, 22), false);
                var t = new System.Windows.Forms.Timer { Interval = 4000 };
                // A one-shot timer disposes itself and calls Hide, which also clears any tracking
                // state.
                t.Tick += delegate { t.Stop(); t.Dispose(); Hide(); };
                t.Start();

                return "آیکون برای ۴ ثانیه وسط صفحه نمایش داده شد. سلول فعال " + cell.Address(false, false) + ": "
                       + (isDate ? "تاریخ شمسی است ✓" : why);
                }
            }
            catch (Exception ex) { return "خطا: " + ex.Message; }
        }

        /// <summary>
        /// کلید سلول زیر نقطه به شکل «نام کتاب|نام برگه|آدرس»؛ اگر سلولی نیست null.
        /// </summary>
        static string KeyAt(dynamic win, Point p)
        {
            try
            {
                object c = win.RangeFromPoint(p.X, p.Y);
                if (c == null) return null; // روی ربن یا خارج از سلول
                dynamic range = c;
                string addr = range.Address(false, false);
                // Worksheet.Parent is the workbook, so the key reads workbook|sheet|address. Any
                // COM failure yields null, which counts as "no cell".
                return range.Worksheet.Parent.Name + "|" + range.Worksheet.Name + "|" + addr;
            }
            catch { return null; }
        }

        /// <summary>آدرس A1 سلول زیر نقطهٔ داده‌شده؛ اگر سلولی نیست null.</summary>
        static string AddressAt(dynamic win, int x, int y)
        {
            try { object c = win.RangeFromPoint(x, y); dynamic range = c; return c == null ? null : (string)range.Address(false, false); }
            catch { return null; }
        }

        /// <summary>
        /// تشخیص تاریخ شمسی: متن به شکل سال چهاررقمی/ماه/روز که تاریخ شمسی معتبر باشد،
        /// یا عدد با قالب نمایش شمسی (fa-IR). سلول ادغام‌شده یک سلول حساب می‌شود.
        /// </summary>
        static bool LooksLikeJalaliDate(dynamic r, out string why)
        {
            why = "";
            try
            {
                // A multi-cell range is rejected unless MergeCells is true, so a merged area
                // passes as one cell.
                if (Convert.ToInt64(r.Cells.CountLarge) != 1 && !Convert.ToBoolean(r.MergeCells)) { why = "چند سلول"; return false; }
                object v = r.Value2;
                // For a multi-cell merged range, Value2 arrives as a 2-D array. The top-left
                // element is read using the array's own lower bounds.
                if (v is object[,] a) v = a[a.GetLowerBound(0), a.GetLowerBound(1)];
                if (v is string s)
                {
                    s = s.Trim();
                    // Only 6 to 12 characters are accepted after trimming; for example, "1402/1/5"
                    // is 8.
                    if (s.Length < 6 || s.Length > 12) { why = "متن تاریخ نیست"; return false; }
                    string y, mm, d;
                    if (!DateInput.TrySplit(s, out y, out mm, out d) || y.Length != 4) { why = "قالب تاریخ شمسی نیست"; return false; }
                    // The result is discarded. Any exception it throws lands in the catch, giving
                    // false with a read-error reason.
                    DateInput.ParseJalali(s, null);
                    return true;
                }
                else if (v is double)
                {
                    string fmt = Convert.ToString(r.NumberFormat) ?? "";
                    // A numeric cell counts only if NumberFormat contains "fa-IR"
                    // (case-insensitive) or the literal ",16]".
                    bool persian = fmt.IndexOf("fa-IR", StringComparison.OrdinalIgnoreCase) >= 0
                                   || fmt.Contains(",16]");
                    if (!persian) why = "عدد/تاریخ میلادی (قالب شمسی ندارد)";
                    return persian;
                }
                else why = v == null ? "خالی" : "نوع داده: " + v.GetType().Name;
            }
            catch (Exception ex) { why = "خطا در خواندن سلول: " + ex.Message; }
            return false;
        }

        /// <summary>مستطیل سلول روی صفحه: از نقطهٔ ماوس در چهار جهت تا جایی که آدرس زیر نقطه همان سلول است، با جستجوی دودویی.</summary>
        static Rectangle CellRect(dynamic win, Point p, string key)
        {
            // The address is the segment after the last '|' of the key.
            string addr = key.Substring(key.LastIndexOf('|') + 1);
            // Each probe is one RangeFromPoint COM call, so Edge keeps the number of probes small.
            Func<int, int, bool> same = (x, y) => AddressAt(win, x, y) == addr;

            int right = Edge(p.X, +1, d => same(d, p.Y));
            int left = Edge(p.X, -1, d => same(d, p.Y));
            int down = Edge(p.Y, +1, d => same(p.X, d));
            int up = Edge(p.Y, -1, d => same(p.X, d));
            // All four values are the last pixels still inside the cell. The +1 turns the right
            // and bottom into the exclusive bounds that FromLTRB expects.
            return Rectangle.FromLTRB(left, up, right + 1, down + 1);
        }

        /// <summary>آخرین نقطه (نسبی به start) که inside(d) هنوز درست است — با جهش دوبرابر و دودویی.</summary>
        static int Edge(int start, int dir, Func<int, bool> inside)
        {
            // The step doubles from 4. Example: with the edge 20 px away, probes at 4 and 12
            // succeed and 28 fails. The binary search then tries 20 (inside), 24, 22 and 21
            // (outside), and returns start+20.
            int ok = 0, bad = -1, step = 4;
            while (ok < 4000)
            {
                var d = ok + step;
                if (inside(start + dir * d)) { ok = d; step *= 2; } else { bad = d; break; }
            }
            // The search stops at an offset of 4000 or more, and that last inside offset is
            // returned.
            if (bad < 0) return start + dir * ok; // تا سقف جستجو داخل سلول بود
            while (bad - ok > 1) { var mid = (ok + bad) / 2; if (inside(start + dir * mid)) ok = mid; else bad = mid; }
            return start + dir * ok;
        }

        static void ShowIcon(Rectangle cell, bool rtl)
        {
            using (new DpiScope())
            {
                if (icon == null || icon.IsDisposed) { icon = new HoverIconWindow(); icon.Clicked += OnIconClicked; }
                // Example: a cell 10 px high gives max(12, 8) = 12, so top = cell.Top + (10-12)/2
                // = cell.Top-1, and the icon slightly overhangs the cell.
                int size = Math.Min(icon.IconSize, Math.Max(12, cell.Height - 2));
                int top = cell.Top + (cell.Height - size) / 2;
                // راست‌به‌چپ: سمت چپ سلول؛ در غیر این صورت سمت راست سلول
                int left = rtl ? cell.Left + 2 : cell.Right - size - 2;
                icon.Bounds = new Rectangle(left, top, size, size);
                // Only the first display shows the window; later calls just move and repaint it.
                if (!icon.Visible) icon.ShowNoActivate();
                icon.Invalidate();
            }
        }

        static void OnIconClicked()
        {
            dynamic range = currentRange;
            Point cursor = Cursor.Position; // تقویم کنار جای کلیک باز شود
            // The range and the cursor are captured first because Hide clears currentRange.
            Hide();
            if (range == null) return;
            try { range.Select(); } catch { return; } // سلول زیر آیکون فعال شود
            // The picker opens at the click position, after the cell has become active.
            DatePickerLauncher.Show(false, cursor);
        }

        /// <summary>
        /// آیا پنجرهٔ جلوی صفحه پنجرهٔ اصلی اکسل (کلاس XLMAIN) است؟
        /// </summary>
        static bool IsExcelForeground()
        {
            var b = new StringBuilder(64);
            // The class name is read into a 64-character buffer and must equal the string exactly.
            GetClassName(GetForegroundWindow(), b, b.Capacity);
            lastFgClass = b.ToString();
            return lastFgClass == "XLMAIN";
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int GetClassName(IntPtr h, StringBuilder sb, int max);
    }
}
