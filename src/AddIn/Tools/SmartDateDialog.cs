/*
 * A dialog that parses each selected cell's value as a date, previews the result in a grid, and
 * then turns the user's choices into a write plan. The constructor builds the option controls and
 * calls RefreshPreview. RefreshPreview re-parses every cell through SmartDate.Parse and stores one
 * result per cell in results. BuildPlan reads those stored results, so it always reflects the options current
 * at the last refresh. The output choice decides the value written for each cell and whether an
 * Excel number format is attached to it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    /// <summary>تبدیل هوشمند تاریخ: هر تاریخ فارسی نوشته‌شده به قالب یکسان</summary>
    internal sealed class SmartDateDialog : StDialog
    {
        /// <summary>
        /// The dialog's list of cells. results is filled index-for-index from it, so its order and
        /// length must not change while the dialog is open.
        /// </summary>
        readonly List<CellItem> cells;
        readonly RadioButton oJText, oJDate, oGDate, oGText;
        readonly CheckBox cTwoDigitJ, cDayFirst, cNumbers, cNextCol, cMark;
        readonly DataGridView grid;
        readonly Label summary;
        /// <summary>
        /// One parse result per cell, at the same index. It is null until the first RefreshPreview,
        /// which the constructor runs.
        /// </summary>
        SmartDateResult[] results;

        public SmartDateDialog(List<CellItem> cells) : base(
            "تبدیل هوشمند تاریخ", "تاریخ‌هایی که به شکل‌های مختلف نوشته شده‌اند، به یک قالب یکسان تبدیل می‌شوند", 760, 560)
        {
            this.cells = cells;

            var opts = new TableLayoutPanel { Dock = DockStyle.Top, Height = Px(150), ColumnCount = 2, RightToLeft = RightToLeft.Yes };
            opts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            opts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            var gOut = Group("خروجی"); var outputStack = Stack();
            oJText = Radio("متن شمسی  —  1403/05/12", true);
            oJDate = Radio("تاریخ واقعی اکسل با نمایش شمسی (برای مرتب‌سازی و Pivot)");
            oGDate = Radio("تاریخ واقعی اکسل، نمایش میلادی");
            oGText = Radio("متن میلادی  —  2024/08/02");
            outputStack.Controls.AddRange(new Control[] { oJText, oJDate, oGDate, oGText });
            gOut.Controls.Add(outputStack);

            var gOpt = Group("تنظیمات تشخیص"); var detectStack = Stack();
            cTwoDigitJ = Check("سال دورقمی (03/05/12) شمسی است", true);
            cDayFirst = Check("تاریخ میلادی مبهم (02/08/2024): اول روز، بعد ماه", true);
            cNumbers = Check("عددهای ساده (مثل 45506) تاریخ اکسل هستند", true);
            cNextCol = Check("نتیجه در ستون بعدی نوشته شود (داده اصلی دست نخورد)");
            cMark = Check("سلول‌های تشخیص‌داده‌نشده زرد شوند", true);
            detectStack.Controls.AddRange(new Control[] { cTwoDigitJ, cDayFirst, cNumbers, cNextCol, cMark });
            gOpt.Controls.Add(detectStack);

            opts.Controls.Add(gOut, 0, 0);
            opts.Controls.Add(gOpt, 1, 0);

            summary = new Label { Dock = DockStyle.Top, Height = Px(30), Font = UiFonts.Fa(9.5f, true), ForeColor = Palette.Text, TextAlign = ContentAlignment.MiddleLeft };

            grid = Grid();
            grid.Columns.Add("cell", "سلول"); grid.Columns.Add("value", "مقدار فعلی");
            grid.Columns.Add("kind", "نوع تشخیص"); grid.Columns.Add("result", "نتیجه"); grid.Columns.Add("note", "توضیح");
            grid.Columns[0].FillWeight = 40; grid.Columns[1].FillWeight = 120; grid.Columns[2].FillWeight = 80; grid.Columns[3].FillWeight = 110; grid.Columns[4].FillWeight = 110;

            Body.Controls.Add(grid);
            Body.Controls.Add(summary);
            Body.Controls.Add(opts);

            // cNextCol and cMark are left out because they change neither the parsing nor the
            // preview text. BuildPlan reads them only when the plan is built.
            foreach (Control ctl in new Control[] { oJText, oJDate, oGDate, oGText, cTwoDigitJ, cDayFirst, cNumbers })
            {
                if (ctl is RadioButton rb) rb.CheckedChanged += (s, e) => RefreshPreview();
                if (ctl is CheckBox cb) cb.CheckedChanged += (s, e) => RefreshPreview();
            }

            AddButton("تبدیل", true, (s, e) => { DialogResult = DialogResult.OK; Close(); }, 110);
            AddButton("انصراف", false, (s, e) => { DialogResult = DialogResult.Cancel; Close(); }, 110);
            ButtonBar.Controls.Add(Note("  این کار با Undo برنمی‌گردد."));

            // Fills results and the preview once, so BuildPlan has data even if no option is ever
            // toggled.
            RefreshPreview();
        }

        /// <summary>
        /// Builds a fresh options object from the three detection checkboxes each time it is read.
        /// </summary>
        SmartDateOptions Options => new()
        {
            TwoDigitYearIsJalali = cTwoDigitJ.Checked,
            AmbiguousDayFirst = cDayFirst.Checked,
            NumbersAreExcelDates = cNumbers.Checked
        };

        /// <summary>
        /// JalaliText is the fallback whenever none of the other three radios is checked.
        /// </summary>
        SmartOutput Output =>
            oJDate.Checked ? SmartOutput.JalaliDate :
            oGDate.Checked ? SmartOutput.GregorianDate :
            oGText.Checked ? SmartOutput.GregorianText : SmartOutput.JalaliText;

        void RefreshPreview()
        {
            var opts = Options;
            var output = Output;
            // Every option change re-parses all cells, not just the rows shown in the grid.
            results = cells.Select(c => SmartDate.Parse(c.Value, c.HasDateFormat, opts)).ToArray();

            // Cells that hold nothing to read (Empty) count neither as dates nor as unknown, as in
            // BuildPlan.
            int unknown = results.Count(r => r.Kind == SmartKind.Unknown);
            int ok = results.Count(r => r.Ok);
            summary.Text = $"{cells.Count:N0} سلول  —  {ok:N0} تاریخ تشخیص داده شد" + (unknown > 0 ? $"  —  {unknown:N0} ناشناخته" : "");
            // The summary counts every cell, while the grid below shows at most 400 rows.
            summary.ForeColor = unknown > 0 ? Palette.Friday : Palette.Primary;

            grid.SuspendLayout();
            grid.Rows.Clear();
            // Unrecognized results sort first (key 0) because OrderBy is stable, and each group
            // keeps its cell order. With 1000 cells and 5 unknown, the grid shows those 5, then
            // the first 395 recognized cells.
            foreach (int i in Enumerable.Range(0, cells.Count).OrderBy(i => results[i].Ok ? 1 : 0).Take(400))
            {
                var r = results[i];
                // Recognized cells show a preview in the chosen output, and unrecognized ones show
                // a dash. A null note becomes an empty string.
                int ri = grid.Rows.Add(cells[i].Address, Show(cells[i].Value), SmartDate.KindNames[r.Kind],
                                       r.Ok ? SmartDate.OutputPreview(r.Date.Value, output) : "—", r.Note ?? "");
                if (r.Kind == SmartKind.Unknown) grid.Rows[ri].DefaultCellStyle.ForeColor = Palette.Friday;
            }
            grid.ResumeLayout();
        }

        /// <summary>
        /// Doubles are shown with up to eight decimals and no exponent, so 45506 shows as "45506"
        /// and 0.5 as "0.5". Other values go through Convert.ToString.
        /// </summary>
        static string Show(object v) => v is double d ? d.ToString("0.########") : Convert.ToString(v);

        /// <summary>نقشۀ نوشتن نتیجه</summary>
        public SmartDateTool.Plan BuildPlan()
        {
            var plan = new SmartDateTool.Plan();
            var output = Output;
            // Only the two real-date outputs need a cell number format. The text outputs leave
            // plan.Format null.
            bool wantsFormat = output == SmartOutput.JalaliDate || output == SmartOutput.GregorianDate;
            plan.Format = output == SmartOutput.JalaliDate ? SelectionTools.ShamsiFormat :
                          output == SmartOutput.GregorianDate ? "yyyy/mm/dd" : null;

            for (int i = 0; i < cells.Count; i++)
            {
                var r = results[i];
                // In next-column mode the target is a new CellItem holding only Row and Col + 1,
                // so whatever sits in the neighbouring column is overwritten.
                var target = cNextCol.Checked ? new CellItem { Row = cells[i].Row, Col = cells[i].Col + 1 } : cells[i];
                if (r.Ok)
                {
                    plan.Writes.Add(new KeyValuePair<CellItem, object>(target, SmartDate.Output(r.Date.Value, output)));
                    // Only cells that were actually written get the number format.
                    if (wantsFormat) plan.FormatCells.Add((target.Row, target.Col));
                    plan.Converted++;
                }
                else if (r.Kind != SmartKind.Empty)
                {
                    plan.Unknown++;
                    // Highlighting marks the source cell, even when results go to the next column.
                    if (cMark.Checked) plan.UnknownCells.Add((cells[i].Row, cells[i].Col));
                }
            }
            return plan;
        }
    }
}
