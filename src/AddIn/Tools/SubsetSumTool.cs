/*
 * Reads amounts from the current selection and opens the subset-sum dialog on them. Cells whose
 * value Reconciler.Amount cannot turn into a nonzero number are dropped. At least two amounts are
 * required before the dialog opens.
 */
using System.Linq;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    /// <summary>جمع زیرمجموعه: کدام مبالغ جمعشان برابر نتیجه می‌شود</summary>
    internal static class SubsetSumTool
    {
        public static void Run()
        {
            object sel = ExcelIO.UsedSelection();
            if (sel == null) { Msg.Info("اول ستون مبالغ را انتخاب کنید."); return; }

            // Reads at most 20000 cells. Zero amounts are removed because they never change a
            // total, and each amount keeps its source cell.
            var amounts = ExcelIO.ReadCells(sel, 20000, false)
                .Select(c => new { Cell = c, V = Reconciler.Amount(c.Value) })
                .Where(x => x.V.HasValue && x.V.Value != 0)
                .Select(x => (Cell: x.Cell, Value: x.V.Value))
                .ToList();

            if (amounts.Count < 2) { Msg.Info("حداقل دو مبلغ در محدودهٔ انتخاب‌شده لازم است."); return; }

            object sheet = ExcelIO.App.ActiveSheet;
            var owner = new ExcelIO.Owner();
            // The using declaration disposes the dialog once the modal ShowDialog call returns.
            using var dlg = new SubsetSumDialog(amounts, sheet);
            dlg.ShowDialog(owner);
        }
    }
}
