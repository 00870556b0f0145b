/*
 * A Windows Forms dialog takes two Persian-calendar dates, a weekend choice and a working-day
 * count, and shows day-type totals, the calendar span, a deadline date and the official holidays
 * in the range. Every input change runs Recalc, which reads the current control values, fills the
 * stat cards and the holiday grid, and flags whether holiday data covers the range. The two
 * buttons build a J_NETWORKDAYS.IR or J_WORKDAY.IR formula from the same inputs and write it into
 * the active spreadsheet cell.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    /// <summary>پنجرهٔ محاسبهٔ روز کاری بین دو تاریخ و نمایش تعطیلات رسمی ایران در این بازه.</summary>
    internal sealed class WorkCalendarDialog : StDialog
    {
        private readonly DateField from, to;
        private readonly RadioButton wFri, wThuFri;
        private readonly Label lTotal, lWork, lHol, lWeekend, lSpan, lDeadline, lCover;
        private readonly NumericUpDown nDays;
        private readonly ComboBox cbDir;
        private readonly DataGridView grid;

        public WorkCalendarDialog(DateTime? start, DateTime? end)
            : base("روز کاری و تعطیلات", "تعطیلات رسمی ایران (شمسی و قمری) و تعطیل هفتگی در محاسبه لحاظ می‌شوند", 660, 640)
        {
            JDate now = JalaliCalendar.FromGregorian(DateTime.Today);
            // When no dates are passed, the range defaults to the first and last day of the
            // current Persian month, converted back to Gregorian for the fields.
            from = new DateField(start ?? JalaliCalendar.ToGregorian(now.Year, now.Month, 1), DpiScale);
            to   = new DateField(end ?? JalaliCalendar.ToGregorian(now.Year, now.Month, JalaliCalendar.DaysInMonth(now.Year, now.Month)), DpiScale);

            // — بخش محاسبه —
            FlowLayoutPanel calc = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Px(268), FlowDirection = FlowDirection.TopDown, WrapContents = false };
            AlignRight(calc);
            calc.Controls.Add(Row("از:", from, Plain(new Label { Text = "تا:", AutoSize = true, Margin = new Padding(Px(16), Px(6), Px(4), 0) }), to));
            // Both radios start from the stored PickerSettings.ThursdayOff value, so exactly one
            // of them is checked initially.
            calc.Controls.Add(Row("تعطیل هفتگی:", wFri = Radio("فقط جمعه", !PickerSettings.ThursdayOff), wThuFri = Radio("پنجشنبه و جمعه", PickerSettings.ThursdayOff)));

            TableLayoutPanel stats = new TableLayoutPanel
            {
                ColumnCount = 4, RowCount = 1, Width = Px(620), Height = Px(78), Margin = new Padding(0, Px(6), 0, Px(4)),
                RightToLeft = RightToLeft.Yes
            };
            // Four 25 percent columns give the four stat cards equal widths.
            for (int i = 0; i < 4; i++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            stats.Controls.Add(Card("کل روزها", out lTotal, Palette.Text), 0, 0);
            stats.Controls.Add(Card("روز کاری", out lWork, Palette.Primary), 1, 0);
            stats.Controls.Add(Card("تعطیل رسمی", out lHol, Palette.Friday), 2, 0);
            stats.Controls.Add(Card("تعطیل هفتگی", out lWeekend, Palette.Muted), 3, 0);
            calc.Controls.Add(stats);

            calc.Controls.Add(lSpan = Plain(new Label { AutoSize = true, Font = UiFonts.Fa(9.5f, true) }));

            nDays = Number(10, 1, 3650, 70);
            cbDir = Combo(110);
            cbDir.Items.AddRange(new object[] { "بعد از «از»", "قبل از «تا»" });
            cbDir.SelectedIndex = 0;
            lDeadline = Plain(new Label { AutoSize = true, Font = UiFonts.Fa(10.5f, true), ForeColor = Palette.Primary, Margin = new Padding(Px(10), Px(5), 0, 0) });
            calc.Controls.Add(Row("سررسید: ", nDays, Plain(new Label { Text = "روز کاری", AutoSize = true, Margin = new Padding(Px(4), Px(6), Px(4), 0) }), cbDir, lDeadline));

            Button fCount = SmallButton("درج فرمول تعداد روز کاری در سلول",
                delegate { InsertFormula(false); });
            Button fEnd = SmallButton("درج فرمول تاریخ سررسید در سلول",
                delegate { InsertFormula(true); });
            calc.Controls.Add(Row(null, fCount, fEnd));
            calc.Controls.Add(lCover = Note("", null));

            // — بخش تعطیلات —
            grid = Grid();
            grid.Columns.Add("d", "تاریخ"); grid.Columns.Add("w", "روز"); grid.Columns.Add("n", "تعطیلات رسمی این بازه");
            grid.Columns[0].FillWeight = 60; grid.Columns[1].FillWeight = 50; grid.Columns[2].FillWeight = 220;

            // The calc panel is added after the grid so that its top docking is laid out first and
            // the grid takes the space below it.
            Body.Controls.Add(grid);
            Body.Controls.Add(calc);

            AddButton("بستن", false, delegate { Close(); }, 110);

            from.DateChanged += delegate { Recalc(); };
            to.DateChanged += delegate { Recalc(); };
            // Only wFri is wired, since CheckedChanged fires both when it becomes checked and when
            // it becomes unchecked.
            wFri.CheckedChanged += delegate { Recalc(); };
            nDays.ValueChanged += delegate { Recalc(); };
            cbDir.SelectedIndexChanged += delegate { Recalc(); };
            // This initial call runs last because Recalc writes to the grid and to every label, so
            // all of them must already exist.
            Recalc();
        }

        private Button SmallButton(string text, EventHandler click)
        {
            Button b = new Button
            {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = UiFonts.Fa(8.5f),
                ForeColor = Palette.Primary, BackColor = Color.White, Cursor = Cursors.Hand,
                Margin = new Padding(Px(2)), FlatAppearance = { BorderColor = Palette.Border, MouseOverBackColor = Palette.Hover }
            };
            b.Click += click; return b;
        }

        private Control Card(string title, out Label value, Color color)
        {
            // The value label is added before the top-docked title so that the title is laid out
            // first and the value fills the rest of the card.
            Panel p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(Px(3)), BackColor = Palette.Footer };
            value = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = UiFonts.Fa(17, true), ForeColor = color, Text = "—" };
            Label t = new Label { Dock = DockStyle.Top, Height = Px(22), TextAlign = ContentAlignment.MiddleCenter, Font = UiFonts.Fa(8.5f), ForeColor = Palette.Muted, Text = title };
            p.Controls.Add(value); p.Controls.Add(t);
            return p;
        }

        /// <summary>
        /// The weekend mask is indexed by DayOfWeek; 6 is passed only when Thursday and Friday are
        /// both off, otherwise null.
        /// </summary>
        private bool[] Mask
        {
            get { return JalaliExcelFunctions.WeekendMask(wThuFri.Checked ? (object)6d : null); }
        }

        private void Recalc()
        {
            DateTime? s = from.Value, e = to.Value;
            grid.Rows.Clear();
            if (s == null || e == null)
            {
                lTotal.Text = lWork.Text = lHol.Text = lWeekend.Text = "—";
                lSpan.Text = "تاریخ‌ها را وارد کنید (هر شکلی: 1405/5/5، ۱۴۰۵-۰۵-۰۵، ۵ مرداد ۱۴۰۵…)";
                lDeadline.Text = "";
                return;
            }
            // The counts use the ordered pair a and b, so reversed input still counts correctly
            // and is only flagged in the span text.
            DateTime a = s.Value <= e.Value ? s.Value : e.Value, b = s.Value <= e.Value ? e.Value : s.Value;
            bool[] mask = Mask;
            int total = (b - a).Days + 1, work = 0, hol = 0, wk = 0;
            for (DateTime d = a; d <= b; d = d.AddDays(1))
            {
                // A holiday counts only as a holiday even when it falls on a weekend, so the three
                // counts always add up to total. For example, Saturday to Friday with a
                // Friday-only weekend and no holidays gives total 7, work 6 and weekend 1.
                if (IranHolidays.IsHoliday(d)) hol++;
                else if (mask[(int)d.DayOfWeek]) wk++;
                else work++;
            }
            lTotal.Text = Draw.Fa(total.ToString("N0"));
            lWork.Text = Draw.Fa(work.ToString("N0"));
            lHol.Text = Draw.Fa(hol.ToString("N0"));
            lWeekend.Text = Draw.Fa(wk.ToString("N0"));
            lSpan.Text = "فاصله: " + JalaliFunctions.J_DATEDIF(JalaliText(a), JalaliText(b), "YMD") +
                         (s.Value > e.Value ? "   (تاریخ‌ها جابه‌جا بودند)" : "");

            // The deadline uses the original, unswapped dates: from "from" going forward, or from
            // "to" with a negated count. For example, choosing 10 days before "to" calls WorkDay
            // with -10.
            bool before = cbDir.SelectedIndex == 1;
            DateTime deadline = IranHolidays.WorkDay(before ? e.Value : s.Value, before ? -(int)nDays.Value : (int)nDays.Value, mask, null);
            JDate jalaliDeadline = JalaliCalendar.FromGregorian(deadline);
            lDeadline.Text = "← " + JalaliCalendar.WeekdayNames[JalaliCalendar.PersianWeekday(deadline)] + " " + Draw.Fa(DateInput.FormatSlash(jalaliDeadline.Year, jalaliDeadline.Month, jalaliDeadline.Day, true));

            foreach (Holiday h in IranHolidays.Between(a, b))
            {
                int r = grid.Rows.Add(JalaliText(h.Date), JalaliCalendar.WeekdayNames[JalaliCalendar.PersianWeekday(h.Date)],
                    h.Name + (h.Predicted ? "  (پیش‌بینی)" : "") + (mask[(int)h.Date.DayOfWeek] ? "  — مصادف با تعطیل هفتگی" : ""));
                // Custom holidays are coloured differently from official ones, and a holiday that
                // falls on a weekly day off is labelled as such.
                grid.Rows[r].DefaultCellStyle.ForeColor = h.Custom ? Palette.Custom : Palette.Friday;
            }
            // Only the Persian years of the two endpoints are checked for coverage. A warning
            // about missing data takes priority over the note about predicted lunar holidays after
            // OfficialUntil.
            int y1 = JalaliCalendar.FromGregorian(a).Year, y2 = JalaliCalendar.FromGregorian(b).Year;
            lCover.Text = !IranHolidays.Covers(y1) || !IranHolidays.Covers(y2)
                ? "⚠ تعطیلات بخشی از این بازه در دادهٔ افزونه نیست."
                : (y2 > IranHolidays.OfficialUntil ? "تعطیلات قمری بعد از سال " + Draw.Fa(IranHolidays.OfficialUntil) + " پیش‌بینی است و ممکن است یک روز جابه‌جا شود." : "");
        }

        /// <summary>
        /// The same slash format is used for the grid and the formulas, so inserted formulas show
        /// the dates exactly as displayed.
        /// </summary>
        private static string JalaliText(DateTime d) { JDate j = JalaliCalendar.FromGregorian(d); return DateInput.FormatSlash(j.Year, j.Month, j.Day, true); }

        private void InsertFormula(bool deadline)
        {
            DateTime? s = from.Value, e = to.Value;
            // A deadline formula needs only "from", while a count formula needs both dates.
            if (s == null || (!deadline && e == null)) { Msg.Info("تاریخ‌ها را کامل وارد کنید."); return; }
            // This uses the same weekend code as Mask, written as formula text.
            string weekendArg = wThuFri.Checked ? "6" : "";
            string formula;
            if (deadline)
            {
                bool before = cbDir.SelectedIndex == 1;
                // If "before" is chosen but "to" is empty, the formula counts backwards from
                // "from" instead.
                string start = before ? JalaliText(e ?? s.Value) : JalaliText(s.Value);
                // Every argument position is always written, so a Friday-only weekend produces
                // consecutive commas, for example =J_WORKDAY.IR("start",-10,,,1) for 10 days
                // before.
                formula = "=J_WORKDAY.IR(\"" + start + "\"," + (before ? -(int)nDays.Value : (int)nDays.Value) + "," + weekendArg + ",,1)";
            }
            else
            {
                // The weekend argument is added only when Thursday is also off.
                formula = "=J_NETWORKDAYS.IR(\"" + JalaliText(s.Value) + "\",\"" + JalaliText(e.Value) + "\"" + (weekendArg.Length > 0 ? "," + weekendArg : "") + ")";
            }
            try
            {
                // Any failure in reaching or writing the cell, including having no active cell, is
                // shown as an error message instead of being thrown.
                dynamic cell = ExcelIO.App.ActiveCell;
                cell.Formula = formula;
                Msg.Info("فرمول در سلول " + cell.Address(false, false) + " درج شد:\n" + formula);
            }
            catch (Exception ex) { Msg.Error("درج انجام نشد: " + ex.Message); }
        }
    }
}
