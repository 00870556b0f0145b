/*
 * Turns badly entered dates in the user's selection into real date values. Run reads the
 * non-formula, non-empty cells and lets SmartDateDialog build a Plan of writes and formatting. It
 * then queues Apply to run as an Excel macro. Apply writes the values, formats the converted
 * cells, colours the unreadable ones and reports the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using TaldaLor.AddIn.UI;

namespace TaldaLor.AddIn.Tools
{
    /// <summary>
    /// تبدیل تاریخِ مبدل (میلادی/شمسی با هر قالب و تقویم) در انتخابِ کاربر به تاریخ
    /// واقعی، با یکی از قالب‌های نمایشِ پروژه.
    /// </summary>
    internal static class SmartDateTool
    {
        /// <summary>
        /// Everything Apply needs, filled by the dialog; a null Format leaves number formats
        /// untouched.
        /// </summary>
        internal sealed class Plan
        {
            /// <summary>جفت‌های (سلول، مقدار) که باید به صورت مقدارِ ثابت برگردند.</summary>
            public List<KeyValuePair<CellItem, object>> Writes = new List<KeyValuePair<CellItem, object>>();
            public List<(int Row, int Col)> FormatCells = new List<(int, int)>();
            public List<(int Row, int Col)> UnknownCells = new List<(int, int)>();
            public string Format;
            public int Converted, Unknown;
        }

        public static void Run()
        {
            var sel = ExcelIO.UsedSelection();
            if (sel == null) { Msg.Info("اول ستون یا سلول\u200Cهای تاریخ را انتخاب کنید."); return; }
            // Formula and empty cells are dropped, so the constant writes never replace a formula.
            var cells = ExcelIO.ReadCells((object)sel, 200000, true).Where(c => !c.IsFormula && c.Value != null).ToList();
            if (cells.Count == 0) { Msg.Info("در محدودهٔ انتخاب\u200Cشده مقداری (غیر از فرمول) پیدا نشد."); return; }

            using (var dlg = new SmartDateDialog(cells))
            {
                if (dlg.ShowDialog(new ExcelIO.Owner()) != DialogResult.OK) return;
                var plan = dlg.BuildPlan();
                // The plan is taken before the dialog is disposed; Excel-DNA runs the queued Apply
                // once Excel can accept macro calls, where writing to the sheet through COM is
                // allowed.
                ExcelAsyncUtil.QueueAsMacro(() => Apply(plan));
            }
        }

        private static void Apply(Plan p)
        {
            try
            {
                dynamic app = ExcelIO.App;
                object sheet = app.ActiveSheet;
                app.ScreenUpdating = false;
                // The finally turns ScreenUpdating back on even if a write or format call throws.
                try
                {
                    ExcelIO.WriteValues(p.Writes);
                    if (p.Format != null)
                        ExcelIO.ForRuns(sheet, p.FormatCells, r =>
                        {
                            // If Excel rejects the chosen format string, those cells get
                            // yyyy/mm/dd instead.
                            try { r.NumberFormat = p.Format; }
                            catch { r.NumberFormat = "yyyy/mm/dd"; }
                        });
                    // تشخیص‌نشده‌ها زردِ ملایم تا دیده شوند و اصلاح دستی شوند.
                    ExcelIO.ForRuns(sheet, p.UnknownCells, r => r.Interior.Color = 10087423);
                }
                finally { app.ScreenUpdating = true; }
                // The "and yellowed" wording is added only when UnknownCells has entries, since
                // Unknown is counted separately from that list.
                Msg.Info(p.Converted.ToString("N0") + " تاریخ تبدیل شد." +
                    (p.Unknown > 0
                        ? "\n" + p.Unknown.ToString("N0") + " سلول تشخیص داده نشد" +
                          (p.UnknownCells.Count > 0 ? " و زرد شد." : ".")
                        : ""));
            }
            catch (Exception ex) { Msg.Error("خطا: " + ex.Message); }
        }
    }
}
