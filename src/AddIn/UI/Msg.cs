/*
 * Shows modal message boxes, right-aligned with right-to-left reading order for Persian text; Info
 * uses the information icon and Error the warning icon.
 */
using System.Windows.Forms;

namespace TaldaLor.AddIn.UI
{
    // Modal message boxes shown right-aligned and right-to-left for Persian text.
    internal static class Msg
    {
        public static void Info(string text)
        {
            MessageBox.Show(text, "TaldaLor", MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }

        public static void Error(string text)
        {
            MessageBox.Show(text, "TaldaLor", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }
    }
}
