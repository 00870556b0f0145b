/*
 * Starts the add-in's services when Excel loads it and stops them when it unloads. Each step has
 * its own try, so one failure neither blocks the others nor reaches Excel, and only the hover icon
 * keeps its message in HoverIconService.LastError.
 */
using System;
using ExcelDna.Integration;
using ExcelDna.IntelliSense;
using TaldaLor.AddIn.Licensing;
using TaldaLor.AddIn.UI;

namespace TaldaLor.AddIn
{
    /// <summary>
    /// نقطهٔ ورود افزونهٔ TaldaLor.
    /// </summary>
    public class AddIn : IExcelAddIn
    {
        public void AutoOpen()
        {
            try { LicenseManager.Init(); } catch { /* نباید اکسل را خراب کرد */ }
            try { Updater.Init(); } catch { }
            try { HoverIconService.Start(); }
            catch (Exception ex) { HoverIconService.LastError = ex.Message; }
            try { IntelliSenseServer.Install(); } catch { }
        }

        public void AutoClose()
        {
            try { HoverIconService.Stop(); } catch { }
            try { IntelliSenseServer.Uninstall(); } catch { }
        }
    }
}
