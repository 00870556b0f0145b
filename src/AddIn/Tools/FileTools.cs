/*
 * Gives the file commands an OK/Cancel prompt and the active workbook, which is read late-bound
 * through ExcelIO.App.
 */
using System.Windows.Forms;
using TaldaLor.AddIn.UI;

namespace TaldaLor.AddIn.Tools
{
    internal static partial class FileTools
    {
        private static dynamic App => ExcelIO.App;

        private static bool Confirm(string text)
        {
            // Closing the box counts as Cancel, so only an OK click returns true.
            return MessageBox.Show(text, "TaldaLor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == DialogResult.OK;
        }

        private static dynamic Book()
        {
            // An error while reading ActiveWorkbook counts as no workbook, so callers get null
            // after Msg.Info.
            dynamic b = null; try { b = App.ActiveWorkbook; } catch { } if (b == null) Msg.Info("هیچ فایلی باز نیست."); return b;
        }
    }
}
