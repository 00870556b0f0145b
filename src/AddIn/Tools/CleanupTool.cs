/*
 * Cleans the selected cells in place after showing a preview. Run reads the non-formula text and
 * number cells and hands them to CleanupDialog. The dialog reruns TextCleaner over every cell
 * whenever an option changes and keeps the latest list of changed values. On OK, Run writes that
 * list back through Excel's macro queue with screen updating off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    internal static class CleanupTool
    {
        public static void Run()
        {
            dynamic sel = ExcelIO.UsedSelection();
            // A null selection stops here with a hint, and no dialog is shown.
            if (sel == null) { Msg.Info("اول محدوده‌ای را انتخاب کنید (برای کل شیت: Ctrl+A)."); return; }

            // At most 300000 cells are read. Formulas and any value that is not a string or a
            // double are dropped, so booleans and errors are never touched.
            List<CellItem> cells = ExcelIO.ReadCells((object)sel, 300000, false).Where(c => !c.IsFormula && (c.Value is string || c.Value is double)).ToList();
            if (cells.Count == 0) { Msg.Info("در محدودهٔ انتخاب‌شده متن یا عددی (غیر از فرمول) نیست."); return; }

            using (var dlg = new CleanupDialog(cells))
            {
                // Any result other than OK leaves the sheet unchanged.
                if (dlg.ShowDialog(new ExcelIO.Owner()) != DialogResult.OK) return;
                // The changes are taken before the dialog is disposed; the queued macro uses only
                // this list.
                var changes = dlg.Changes();
                // QueueAsMacro runs the write later, when Excel can accept calls, so it runs after
                // the dialog is gone.
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    try
                    {
                        var app = ExcelIO.App; app.ScreenUpdating = false;
                        // The finally block turns screen updating back on even when the write
                        // throws; the outer catch then reports the error.
                        try { ExcelIO.WriteValues(changes); }
                        finally { app.ScreenUpdating = true; }
                        Msg.Info(changes.Count.ToString("N0") + " سلول اصلاح شد.");
                    }
                    catch (Exception ex) { Msg.Error("خطا: " + ex.Message); }
                });
            }
        }
    }

    internal sealed class CleanupDialog : StDialog
    {
        readonly List<CellItem> cells;
        readonly CheckBox cArabic, cSpaces, cInvisible, cNumber, cCode, cMobile;
        readonly RadioButton dLatin, dPersian, dNone;
        readonly DataGridView grid;
        readonly Label summary;
        /// <summary>
        /// Each Preview replaces this list with a new one, so it always matches the options
        /// currently shown.
        /// </summary>
        List<KeyValuePair<CellItem, object>> changes = new List<KeyValuePair<CellItem, object>>();

        public CleanupDialog(List<CellItem> cells)
            : base("یکسان‌سازی داده", "حروف عربی، ارقام، فاصله‌ها، اعداد متنی، کد ملی و شماره موبایل — همه با یک کلیک", 780, 580)
        {
            this.cells = cells;

            var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = Px(178), ColumnCount = 2, RightToLeft = RightToLeft.Yes };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));

            var text = Group("متن");
            var left = Stack();
            cArabic = Check("«ي» و «ك» عربی ← «ی» و «ک» فارسی (رفع مشکل جستجو و XLOOKUP)", true);
            cSpaces = Check("حذف فاصله‌های اضافه، اول و آخر متن", true);
            cInvisible = Check("حذف کاراکترهای نامرئی، کشیدهٔ «ـ» و نیم‌فاصلهٔ تکراری", true);
            cNumber = Check("عددهایی که متن ذخیره شده‌اند ← عدد واقعی", false);
            left.Controls.AddRange(new Control[] { cArabic, cSpaces, cInvisible, cNumber });
            left.Controls.Add(Row("ارقام:", dLatin = Radio("انگلیسی (123)", true), dPersian = Radio("فارسی (۱۲۳)", false), dNone = Radio("بدون تغییر", false)));
            text.Controls.Add(left);

            var ids = Group("شناسه‌ها — فقط ستون مربوط را انتخاب کنید");
            var right = Stack();
            cCode = Check("کد ملی ۱۰ رقمی (صفرهای اولِ حذف‌شده برمی‌گردد)", false);
            cMobile = Check("موبایل یکسان ← 09121234567", false);
            right.Controls.AddRange(new Control[] { cCode, Note("فقط کدهای ملی معتبر تغییر می‌کنند.", null), cMobile, Note("+98، 0098، 98 و 912… همه به 09… تبدیل می‌شوند.", null) });
            ids.Controls.Add(right);
            top.Controls.Add(text, 0, 0); top.Controls.Add(ids, 1, 0);

            summary = new Label { Dock = DockStyle.Top, Height = Px(30), Font = UiFonts.Fa(9.5F, true), TextAlign = ContentAlignment.MiddleLeft };
            grid = Grid();
            grid.Columns.Add("cell", "سلول"); grid.Columns.Add("before", "قبل"); grid.Columns.Add("after", "بعد"); grid.Columns.Add("rules", "تغییر");
            grid.Columns[0].FillWeight = 40; grid.Columns[1].FillWeight = 130; grid.Columns[2].FillWeight = 130; grid.Columns[3].FillWeight = 90;
            // WinForms docks the most recently added control first, so top is added last to sit
            // above summary.
            Body.Controls.Add(grid); Body.Controls.Add(summary); Body.Controls.Add(top);

            foreach (var c in new CheckBox[] { cArabic, cSpaces, cInvisible, cNumber, cCode, cMobile })
                c.CheckedChanged += (s, e) => Preview();
            foreach (var r in new RadioButton[] { dLatin, dPersian, dNone })
                r.CheckedChanged += (s, e) => Preview();

            AddButton("اعمال", true, (s, e) => { DialogResult = DialogResult.OK; Close(); }, 110);
            AddButton("انصراف", false, (s, e) => { DialogResult = DialogResult.Cancel; Close(); }, 110);
            ButtonBar.Controls.Add(Note("  فرمول‌ها دست نمی‌خورند. این کار با Undo برنمی‌گردد.", null));
            // The first preview fills the summary and the change list, so Apply works without
            // touching any option.
            Preview();
        }

        /// <summary>
        /// The options are built fresh on each read. For digits, Latin is checked first, then
        /// Persian, and otherwise Off.
        /// </summary>
        CleanOptions Options
        {
            get
            {
                return new CleanOptions
                {
                    ArabicLetters = cArabic.Checked, Spaces = cSpaces.Checked, Invisible = cInvisible.Checked,
                    TextToNumber = cNumber.Checked, CodeMelli = cCode.Checked, Mobile = cMobile.Checked,
                    Digits = dLatin.Checked ? DigitTarget.Latin : dPersian.Checked ? DigitTarget.Persian : DigitTarget.Off
                };
            }
        }

        void Preview()
        {
            var opts = Options;
            changes = new List<KeyValuePair<CellItem, object>>();
            // Each slot counts the cells affected by one rule, by its index in
            // TextCleaner.RuleNames.
            var counts = new int[TextCleaner.RuleNames.Length];
            var rows = new List<object[]>();
            foreach (var c in cells)
            {
                var rules = new List<int>();
                // Clean appends to rules the index of every rule it applied.
                var after = TextCleaner.Clean(c.Value, opts, rules);
                // Equals compares the boxed values, so a string "12" that becomes the double 12
                // counts as a change because the types differ.
                if (Equals(after, c.Value)) continue;
                changes.Add(new KeyValuePair<CellItem, object>(c, after));
                // Distinct counts a rule at most once per cell, even if it was reported several
                // times.
                foreach (var r in rules.Distinct()) counts[r]++;
                // The grid shows only the first 400 changes, while the summary counts and the
                // written list cover all of them.
                if (rows.Count < 400)
                    rows.Add(new object[] { c.Address, Vis(c.Value), Vis(after), string.Join("، ", rules.Distinct().Select(r => TextCleaner.RuleNames[r])) });
            }
            summary.Text = changes.Count == 0
                ? "چیزی برای تغییر پیدا نشد."
                : changes.Count.ToString("N0") + " سلول تغییر می‌کند  —  " + string.Join("  ·  ", Enumerable.Range(0, counts.Length).Where(i => counts[i] > 0).Select(i => TextCleaner.RuleNames[i] + ": " + counts[i].ToString("N0")));
            summary.ForeColor = changes.Count == 0 ? Palette.Muted : Palette.Primary;
            // Layout is suspended while the grid is refilled, so it is not redone for every row.
            grid.SuspendLayout(); grid.Rows.Clear(); foreach (var r in rows) grid.Rows.Add(r); grid.ResumeLayout();
        }

        /// <summary>
        /// Doubles are shown with up to eight decimals and a number tag, so 12.5 shows as 12.5
        /// (عدد). In text, the zero-width non-joiner, direction marks, non-breaking space and
        /// kashida are replaced by visible markers. A leading or trailing space adds a note.
        /// </summary>
        static string Vis(object v)
        {
            if (v is double) return ((double)v).ToString("0.########") + "  (عدد)";
            var s = Convert.ToString(v);
            return s.Replace("\u200C", "‹نیم‌فاصله›").Replace("\u200F", "‹RLM›").Replace("\u200E", "‹LRM›").Replace("\u00A0", "‹فاصله›").Replace("ـ", "‹ـ›")
                 + (s.Length > 0 && (s[0] == ' ' || s[s.Length - 1] == ' ') ? "  ‹فاصله اول/آخر›" : "");
        }

        /// <summary>
        /// Returns the list built by the last Preview itself, not a copy.
        /// </summary>
        public List<KeyValuePair<CellItem, object>> Changes() { return changes; }
    }
}
