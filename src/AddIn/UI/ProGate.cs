/*
 * The gate in front of the ribbon's paid tools. Allow is true while LicenseManager.IsPro holds;
 * otherwise it tells the user why (LicenseManager.Blocked and StatusText), offers the licence
 * dialog, and answers with IsPro as it stands afterwards. It never throws: the ribbon calls it
 * outside any handler.
 */
using System;
using System.Windows.Forms;
using TaldaLor.AddIn.Licensing;

namespace TaldaLor.AddIn.UI
{
    internal static class ProGate
    {
        public static bool Allow()
        {
            return Allow(text => MessageBox.Show(text, "TaldaLor", MessageBoxButtons.YesNo, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == DialogResult.Yes);
        }

        /// <summary>offer shows the notice and returns true when the user wants the licence dialog.</summary>
        internal static bool Allow(Func<string, bool> offer)
        {
            try
            {
                if (LicenseManager.IsPro) return true;
                if (offer(LicenseManager.Blocked + "\n\n" + LicenseManager.StatusText + "\n\nپنجرهٔ لایسنس باز شود؟"))
                    LicenseDialog.ShowDialogFor();
            }
            catch { }
            return LicenseManager.IsPro;
        }
    }
}
