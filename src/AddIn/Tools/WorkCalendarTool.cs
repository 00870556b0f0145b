/*
 * Collects a date range from the current selection, then shows the calculator dialog modally with
 * it and disposes the dialog once it closes.
 */
using System;
using System.Linq;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    /// <summary>Starts the work-day calculator, taking its date range from the selected cells.</summary>
    internal static class WorkCalendarTool
    {
        public static void Run()
        {
            DateTime? from = null, to = null;

            try
            {
                dynamic src = ExcelIO.UsedSelection();

                // The earliest and latest date cells of the selection become the starting values.
                if (src != null)
                {
                    // Cells whose parse result is not Ok are silently dropped, so a selection
                    // mixing dates and other values still yields a range from the valid dates
                    // alone.
                    var dates = ExcelIO.ReadCells((object)src, 50, true)
                                    .Select(c => SmartDate.Parse(c.Value, c.HasDateFormat,
                                        new SmartDateOptions { NumbersAreExcelDates = false }))
                                    .Where(r => r.Ok)
                                    .Select(r => r.Date.Value)
                                    .ToList();
                    // Min and Max make cell order irrelevant: cells holding 10 March and 2 March
                    // give from = 2 March, to = 10 March.
                    if (dates.Count >= 2) { from = dates.Min(); to = dates.Max(); }
                    else if (dates.Count == 1) { from = dates[0]; }
                }
            }
            catch { /* a selection that cannot be read counts as no source */ }

            // from and to stay null if anything above throws, because the catch swallows every
            // exception.
            using (var dlg = new WorkCalendarDialog(from, to))
            {
                // ShowDialog blocks until the dialog closes; the using block then disposes it.
                dlg.ShowDialog(new ExcelIO.Owner());
            }
        }
    }
}
