/*
 * Lets the user pick which of the selected cell amounts add up to a typed target, within a
 * tolerance, and then act on the matching cells. The constructor builds the inputs, the result
 * grid and the buttons. Search parses the inputs and runs SubsetSum.Find on a worker thread with a
 * large stack and a cancellation token. It stores the combinations in found as index arrays into
 * items, and grid row r always shows found[r]. Clicking a row selects its cells in Excel through a
 * union range, and the other buttons colour those cells or queue a report onto a new sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    /// <summary>
    /// یافتن ترکیبی از سلول‌های انتخاب‌شده که جمعشان برابر مبلغ هدف باشد.
    /// کاربرد اصلی: مغایرت بانکی با سوابق چندسطری که مبلغ واحد ندارند —
    /// فی‌المثل یافتن ۳ فاکتور که جمعشان با پرداخت تجمیعی برابر شود.
    /// برای حجم‌های زیاد، جستجو در یک رشتهٔ مجازی با سقف زمان اجرا می‌شود
    /// تا اکسل هنگ نکند؛ در صورت رسیدن به سقف، اعلام می‌شود که نتیجه کامل نیست.
    /// </summary>
    internal sealed class SubsetSumDialog : StDialog
    {
        /// <summary>
        /// Each entry pairs a cell with its amount. Combinations refer to entries by index, so this
        /// list's order must not change while results exist.
        /// </summary>
        private readonly List<(CellItem item, decimal value)> items;
        private readonly dynamic sheet;
        private readonly TextBox tTarget, tTol;
        private readonly NumericUpDown nMax, nResults, nSeconds;
        private readonly DataGridView grid;
        private readonly Label status;
        private readonly Button bSearch, bColor, bSheet;
        /// <summary>
        /// Non-null only while a search runs, so Search treats a second click as a stop request.
        /// </summary>
        private CancellationTokenSource? cts;
        /// <summary>
        /// Combinations from the last search, each an array of indices into items, stored in the
        /// same order as the grid rows.
        /// </summary>
        private List<int[]> found = new();

        public SubsetSumDialog(List<(CellItem item, decimal value)> items, object sheet)
            : base("یافتن ترکیب مبالغ", "کدام سلول‌ها با هم جمعشان می‌شود مبلغ موردنظر؟ — برای مغایرت بانکی، فاکتورها و پرداخت‌های تجمیعی", 720, 560)
        {
            this.items = items;
            this.sheet = sheet;
            var total = items.Sum(i => i.value);

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Px(118), FlowDirection = FlowDirection.TopDown, WrapContents = false };
            AlignRight(top);
            top.Controls.Add(Note(string.Format("{0:N0} مبلغ انتخاب شده  ·  جمع کل: {1:#,##0.##}", items.Count, total)));
            tTarget = Box("", 200);
            tTarget.Font = UiFonts.Fa(11f, true);
            tTol = Box("0", 100);
            top.Controls.Add(Row("مبلغ هدف:", tTarget,
                Plain(new Label { Text = "اختلاف مجاز ±", AutoSize = true, Margin = new Padding(Px(14), Px(6), Px(4), 0) }), tTol));
            // A value of 0 here is passed through to SubsetSum.Find as the per-combination item
            // limit.
            nMax = Number(0, 0, 50, 60);
            nResults = Number(50, 1, 1000, 70);
            nSeconds = Number(15, 1, 600, 60);
            top.Controls.Add(Row("حداکثر تعداد اقلام هر ترکیب (0 = نامحدود):", nMax,
                Plain(new Label { Text = "حداکثر نتیجه:", AutoSize = true, Margin = new Padding(Px(14), Px(6), Px(4), 0) }), nResults,
                Plain(new Label { Text = "زمان (ثانیه):", AutoSize = true, Margin = new Padding(Px(14), Px(6), Px(4), 0) }), nSeconds));

            status = new Label { Dock = DockStyle.Top, Height = Px(28), Font = UiFonts.Fa(9.5f, true), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = Palette.Muted, Text = "مبلغ هدف را وارد کنید و «جستجو» را بزنید." };
            grid = Grid();
            grid.Columns.Add("n", "#"); grid.Columns.Add("count", "تعداد اقلام");
            grid.Columns.Add("sum", "جمع"); grid.Columns.Add("cells", "سلول‌ها"); grid.Columns.Add("amounts", "مبالغ");
            grid.Columns[0].FillWeight = 25; grid.Columns[1].FillWeight = 45; grid.Columns[2].FillWeight = 70;
            grid.Columns[3].FillWeight = 120; grid.Columns[4].FillWeight = 160;
            // Also fires while rows are cleared or added during a search, so SelectInExcel relies
            // on Current returning null when nothing is selected.
            grid.SelectionChanged += (s, e) => SelectInExcel();

            // Docking is laid out from the last-added control backwards, so top docks first,
            // status sits under it, and the grid fills what remains.
            Body.Controls.Add(grid);   // grid پر می‌شود
            Body.Controls.Add(status);
            Body.Controls.Add(top);

            bSearch = AddButton("جستجو", true, (s, e) => Search(), 110);
            bColor = AddButton("رنگ کردن ترکیب", false, (s, e) => ColorSelected(), 130);
            bSheet = AddButton("گزارش در شیت جدید", false, (s, e) => Report(), 140);
            AddButton("بستن", false, (s, e) => { cts?.Cancel(); Close(); }, 110);
            // Colour and report stay disabled until a search returns at least one combination.
            bColor.Enabled = bSheet.Enabled = false;
            AcceptButton = bSearch;
        }

        private async void Search()
        {
            // While a search runs the button reads "stop": this click only cancels, and the first
            // click's awaiting call resets the UI when Find returns.
            if (cts != null) { cts.Cancel(); return; }
            var target = Reconciler.Amount(tTarget.Text);
            // A blank tolerance is read as zero; any text Reconciler.Amount cannot parse yields
            // null and stops the search.
            var tol = Reconciler.Amount(string.IsNullOrWhiteSpace(tTol.Text) ? "0" : tTol.Text);
            if (target == null || tol == null)
            {
                Msg.Info("مبلغ هدف را درست وارد کنید (مثلاً 12,500,000).");
                return;
            }
            // The worker gets its own list of plain amounts, so it never reads the dialog's
            // fields.
            var values = items.Select(i => i.value).ToList();
            int maxItems = (int)nMax.Value, maxRes = (int)nResults.Value;
            var limit = TimeSpan.FromSeconds((double)nSeconds.Value);

            cts = new CancellationTokenSource();
            var token = cts.Token;
            bSearch.Text = "توقف";
            status.Text = "در حال جستجو…";
            status.ForeColor = Palette.Primary;
            grid.Rows.Clear();

            var started = DateTime.Now;
            SubsetSumResult? res = null;
            // Task.Run only blocks on Join away from the UI thread, which keeps the dialog
            // responsive while the big-stack thread works.
            await Task.Run(() =>
            {
                // کاهش حالت‌ها می‌تواند عمقِ بازگشت زیادی داشته باشد؛
                // در رشتهٔ اصلی اکسل (پیش‌فرض ۱ مگابایت) StackOverflow می‌داد، اینجا ۶۴ مگابایت.
                var t = new Thread(() => res = SubsetSum.Find(values, target.Value, tol.Value, maxRes, maxItems, limit, token), 64 * 1024 * 1024);
                t.Start();
                t.Join();
            });
            // Clearing the source lets the next click start a new search instead of cancelling.
            cts = null;
            bSearch.Text = "جستجو";
            // res is written inside the joined thread, so it is read only after Join has returned.
            found = res!.Combinations;
            double elapsed = (DateTime.Now - started).TotalSeconds;

            // Complete separates "no such combination exists" from a search that stopped on time
            // or cancellation.
            if (found.Count == 0)
            {
                status.Text = res.Complete
                    ? "هیچ ترکیبی با این جمع وجود ندارد."
                    : string.Format("در {0:0.#} ثانیه ترکیبی پیدا نشد (جستجو کامل نشد؛ زمان را بیشتر کنید یا تعداد اقلام را محدود کنید).", elapsed);
                status.ForeColor = Palette.Friday;
            }
            else
            {
                status.Text = string.Format("{0:N0} ترکیب پیدا شد", found.Count)
                    + (res.Complete ? "" : " (ممکن است ترکیب‌های دیگری هم باشد)")
                    + " — روی هر ردیف کلیک کنید تا سلول‌ها در اکسل انتخاب شوند.";
                status.ForeColor = Palette.Primary;
            }
            for (int r = 0; r < found.Count; r++)
            {
                var combo = found[r];
                // The sum is recomputed from items. For example, indices {0,3} with amounts 1,200
                // and 300 show count 2, sum "1,500" and amounts "1,200 + 300".
                grid.Rows.Add(r + 1, combo.Length, combo.Sum(i => items[i].value).ToString("#,##0.##"),
                    string.Join("، ", combo.Select(i => items[i].item.Address)),
                    string.Join(" + ", combo.Select(i => items[i].value.ToString("#,##0.##"))));
            }
            bColor.Enabled = bSheet.Enabled = found.Count > 0;
        }

        /// <summary>
        /// The first selected row's index is used directly as an index into found, because rows are
        /// added in found's order.
        /// </summary>
        private int[]? Current => grid.SelectedRows.Count > 0 ? found[grid.SelectedRows[0].Index] : null;

        /// <summary>
        /// Union needs two ranges, so the first cell starts the range and each later cell is
        /// unioned onto it, giving a multi-area range.
        /// </summary>
        private dynamic RangeOf(int[] combo)
        {
            dynamic app = ExcelIO.App!;
            dynamic? r = null;
            foreach (var i in combo)
            {
                var c = sheet.Cells[items[i].item.Row, items[i].item.Col];
                r = r == null ? c : app.Union(r, c);
            }
            return r!;
        }

        private void SelectInExcel()
        {
            var cur = Current; if (cur == null) return;
            try { RangeOf(cur).Select(); } catch { }
        }

        private void ColorSelected()
        {
            var cur = Current; if (cur == null) return;
            try { RangeOf(cur).Interior.Color = 13561798; }
            catch (Exception ex) { Msg.Error(ex.Message); }
        }

        private void Report()
        {
            // The combinations, sheet name and items are captured in locals because the dialog
            // closes before the queued macro runs.
            var combos = found.ToList();
            string sheetName = (string)sheet.Name;
            var its = items;
            // Writing to the workbook is deferred to Excel's macro context via QueueAsMacro
            // instead of running from the form's event.
            ExcelDna.Integration.ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    // The layout is one header row, then per combination one row per cell and a
                    // total row. Two combinations of two cells give 1 + 2×3 = 7 rows.
                    var rows = new List<object[]>();
                    rows.Add(new object[] { "ترکیب", "سلول", "مبلغ" });
                    for (int c = 0; c < combos.Count; c++)
                    {
                        foreach (var i in combos[c])
                            rows.Add(new object[] { (double)(c + 1), sheetName + "!" + its[i].item.Address, (double)its[i].value });
                        rows.Add(new object[] { null!, "جمع ترکیب " + (c + 1), (double)combos[c].Sum(i => its[i].value) });
                    }
                    dynamic ns = ExcelIO.NewSheet("ترکیب مبالغ");
                    // Rows are copied into a rectangular array so WriteBlock can write them as one
                    // block starting at A1.
                    var arr = new object[rows.Count, 3];
                    for (int r = 0; r < rows.Count; r++)
                        for (int c = 0; c < 3; c++)
                            arr[r, c] = rows[r][c];
                    ExcelIO.WriteBlock(1, 1, arr);
                    ns.Range("A1:C1").Font.Bold = true;
                    ns.Range("A1:C1").Interior.Color = 15986409;
                    // Column C holds the amounts and uses the same number format as the grid.
                    ns.Columns("C").NumberFormat = "#,##0.##";
                    ns.Columns("A:C").AutoFit();
                }
                catch (Exception ex) { Msg.Error("خطا: " + ex.Message); }
            });
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any way of closing the dialog cancels a running search, so the worker can stop
            // through its token.
            cts?.Cancel();
            base.OnFormClosing(e);
        }
    }
}
