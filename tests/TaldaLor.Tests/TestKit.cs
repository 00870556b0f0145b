/*
 * What several test classes share: a new workbook on the Excel stand-in as ExcelDnaUtil.Application,
 * running the macros the add-in queued, calling a worksheet function by its Excel name, walking a
 * window's controls and reading its text, and bringing a dialog's awaits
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

        /// <summary>Calls the [ExcelFunction] of t registered under name; omitted (or null) arguments come as ExcelMissing.</summary>
        public static object Udf(Type t, string name, params object[] args)
        {
            var m = t.GetMethods().Single(x => x.GetCustomAttribute<ExcelFunctionAttribute>()?.Name == name);
            return m.Invoke(null, m.GetParameters().Select((p, i) => i < args.Length && args[i] != null ? args[i] : ExcelMissing.Value).ToArray());
        }

        /// <summary>A window's text; a message box draws its text itself and keeps it in a private field.</summary>
        public static string TextOf(Form f)
        {
            var fld = f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                       .FirstOrDefault(x => x.FieldType == typeof(string) && x.Name.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0);
            return fld?.GetValue(f) as string ?? f.Text;
        }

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
