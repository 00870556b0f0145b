/*
 * What several test classes share: a new workbook on the Excel stand-in as ExcelDnaUtil.Application,
 * running the macros the add-in queued, and walking a window's controls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace TaldaLor.Tests
{
    static class TestKit
    {
        public static ExcelStandIn.Application NewExcel()
        {
            var app = new ExcelStandIn.Application();
            ExcelDnaUtil.Application = app;
            app.Workbooks.Add();
            return app;
        }

        public static void RunMacros() { for (var m = ExcelAsyncUtil.Dequeue(); m != null; m = ExcelAsyncUtil.Dequeue()) m(); }

        public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }
}
