/*
 * Builds two modal dialogs on the shared StDialog base: one reports each sheet's recorded and real
 * extents and offers cleanup, the other collects sheets and options for a merge. SlimInfo carries
 * counts the caller measured, and SlimDialog only derives surplus from them and displays it. Both
 * dialogs signal acceptance only by setting DialogResult to OK before closing, so callers must
 * check that result before acting or reading MergeSheetsDialog's Chosen, ByHeader and AddSource.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TaldaLor.AddIn.UI;

namespace TaldaLor.AddIn.Tools
{
    internal sealed class SlimInfo
    {
        public string Name;
        public int UsedRows, UsedCols;     // محدوده‌ای که اکسل به عنوان «به کار رفته» می‌شناسد
        public int LastRow, LastCol;       // آخرین سلولی که داده یا فرمت واقعی دارد
        public int Shapes;
        // LastRow/LastCol وقتی داده نباشد می‌توانند صفر شوند؛ اضافه = محدودهٔ پرشده − محدودهٔ واقعی
        public int ExcessRows { get { return Math.Max(0, UsedRows - Math.Max(LastRow, 1)); } }
        /// <summary>
        /// With UsedCols 26 and LastCol 0 (an empty sheet), the real extent counts as one column,
        /// giving 25. A LastCol beyond UsedCols clamps to 0.
        /// </summary>
        public int ExcessCols { get { return Math.Max(0, UsedCols - Math.Max(LastCol, 1)); } }
    }

    internal sealed class SlimDialog : StDialog
    {
        public SlimDialog(List<SlimInfo> info, long size)
            : base("سبک\u200Cسازی فایل", "ردیف\u200Cها و ستون\u200Cهای خالیِ قالب\u200Cدار بعد از آخرین داده حجم فایل را زیاد و آن را کند می\u200Cکنند", 640, 470)
        {
            DataGridView grid = Grid();
            grid.Columns.Add("s", "شیت");
            grid.Columns.Add("u", "محدودهٔ ثبت‌شده");
            grid.Columns.Add("d", "دادهٔ واقعی");
            grid.Columns.Add("x", "سلول اضافه");
            grid.Columns.Add("p", "شکل/عکس");

            long totalFree = 0;
            foreach (SlimInfo s in info)
            {
                // Surplus cells are the recorded rectangle minus the real one, multiplied as long
                // because two large int extents can overflow int. For 1000×20 recorded and 40×10
                // real, this gives 20000 − 400 = 19600.
                long free = (long)s.UsedRows * s.UsedCols - (long)Math.Max(s.LastRow, 1) * Math.Max(s.LastCol, 1);
                totalFree += Math.Max(0, free);
                int r = grid.Rows.Add(new object[] {
                    s.Name,
                    string.Format("{0:N0} × {1:N0}", s.UsedRows, s.UsedCols),
                    string.Format("{0:N0} × {1:N0}", s.LastRow, s.LastCol),
                    s.ExcessRows > 0 || s.ExcessCols > 0
                        ? string.Format("{0:N0} ردیف، {1:N0} ستون", s.ExcessRows, s.ExcessCols) : "—",
                    s.Shapes });
                // The same test that picks "—" for the surplus column recolours rows that have any
                // surplus.
                if (s.ExcessRows > 0 || s.ExcessCols > 0)
                    grid.Rows[r].DefaultCellStyle.ForeColor = Palette.Friday;
            }
            // A size of zero or less means an unsaved file. Otherwise bytes become whole KB, so
            // 1,536 bytes shows as 2 KB.
            Label lbl = Note(size > 0
                ? string.Format("حجم فعلی فایل: {0:N0} KB", size / 1024.0) : "فایل هنوز ذخیره نشده است.");
            lbl.Dock = DockStyle.Top;
            lbl.Font = UiFonts.Fa(9.5f, true);
            lbl.ForeColor = Palette.Text;
            // Later-added controls are docked first, so the top-docked label claims the top edge
            // before the grid lays out.
            Body.Controls.Add(grid);
            Body.Controls.Add(lbl);

            // Cleanup stays disabled unless some sheet has surplus, so OK only arises when there
            // is something to remove.
            bool canClean = info.Exists(s => s.ExcessRows > 0 || s.ExcessCols > 0);
            AddButton("پاکسازی", true, delegate
            {
                DialogResult = DialogResult.OK;
                Close();
            }, 110).Enabled = canClean;
            AddButton("بستن", false, delegate { Close(); }, 110);
            ButtonBar.Controls.Add(Note(canClean
                ? "  فقط ردیف\u200Cها و ستون\u200Cهای بعد از آخرین داده حذف می\u200Cشوند. قبلش یک نسخه ذخیره کنید."
                : "  ردیف یا ستون اضافه\u200Cای پیدا نشد."));
        }
    }

    internal sealed class MergeSheetsDialog : StDialog
    {
        private readonly CheckedListBox list;
        private readonly CheckBox cHeader, cSource;

        public MergeSheetsDialog(List<string> names)
            : base("ادغام شیت‌ها", "داده\u200Cهای چند شیت (مثلاً ماه\u200Cها یا شعبه\u200Cها) زیر هم در یک جدول جمع می\u200Cشوند", 520, 470)
        {
            list = new CheckedListBox { Dock = DockStyle.Fill, Font = UiFonts.Fa(10, false), CheckOnClick = true,
                RightToLeft = RightToLeft.Yes, BorderStyle = BorderStyle.FixedSingle };
            // Every sheet starts checked.
            foreach (string n in names) list.Items.Add(n, true);

            FlowLayoutPanel opts = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Px(64),
                FlowDirection = FlowDirection.TopDown };
            AlignRight(opts);
            opts.Controls.Add(cHeader = Check("ستون\u200Cها بر اساس عنوان جفت شوند (ترتیب ستون\u200Cها در شیت\u200Cها مهم نیست)", true));
            opts.Controls.Add(cSource = Check("ستون «شیت» برای نام شیت مبدأ اضافه شود", true));

            Label hint = Note("ردیف اول هر شیت باید عنوان ستون‌ها باشد. نتیجه مقدار است (فرمول‌ها کپی نمی‌شوند).");
            hint.Dock = DockStyle.Top;

            // The Fill list is added first so it is docked last, taking the space left by the
            // bottom options and top hint.
            Body.Controls.Add(list);
            Body.Controls.Add(opts);
            Body.Controls.Add(hint);

            AddButton("ادغام", true, delegate {
                // With nothing checked, the dialog stays open with its result unset, so OK never
                // comes with an empty selection.
                if (list.CheckedItems.Count < 1) { Msg.Info("حداقل یک شیت انتخاب کنید."); return; }
                DialogResult = DialogResult.OK; Close();
            }, 110);
            AddButton("انصراف", false, delegate { Close(); }, 110);
        }

        public List<string> Chosen
        {
            // Items were added as strings, so the cast holds. The list is rebuilt in display order
            // on each read.
            get { List<string> r = new List<string>(); foreach (object o in list.CheckedItems) r.Add((string)o); return r; }
        }
        public bool ByHeader { get { return cHeader.Checked; } }
        public bool AddSource { get { return cSource.Checked; } }
    }
}
