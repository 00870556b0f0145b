/*
 * What several test classes share: a new workbook on the Excel stand-in as ExcelDnaUtil.Application,
 * running the macros the add-in queued, walking a window's controls, and bringing a dialog's awaits
 * back to the test's own thread.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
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

        /// <summary>
        /// Runs act with a dialog's awaits coming back to this thread, as they come back to Excel's one
        /// thread. Mono's WindowsFormsSynchronizationContext, which a modal dialog installs, posts to
        /// the first thread that ever used it, and xunit runs tests on several threads.
        /// </summary>
        public static void OnThisThread(Action act)
        {
            var shared = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
            var before = shared?.GetValue(null);
            using (var marshal = new Control())
            {
                marshal.CreateControl();
                shared?.SetValue(null, marshal);
                try { act(); } finally { shared?.SetValue(null, before); }
            }
        }
    }
}
