/*
 * The host program that does Excel's part for the add-in (stand-in for Excel with Excel-DNA):
 * loads the add-in assembly by reflection, registers its worksheet functions and commands, calls
 * AutoOpen / AutoClose, loads its ribbon, opens Book1/Sheet1 on the in-memory Excel stand-in and
 * runs typed commands from a script or standard input, running queued macros after each one.
 *   mono ExcelHost.exe [--addin PATH] [SCRIPT]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using ExcelStandIn;
using WinForms = System.Windows.Forms;

namespace ExcelHost
{
    internal static class Host
    {
        static ExcelStandIn.Application app;
        static readonly FormulaEngine engine = new FormulaEngine();
        static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly List<(string name, string shortcut, MethodInfo m)> commandList = new List<(string, string, MethodInfo)>();
        static readonly List<IExcelAddIn> addIns = new List<IExcelAddIn>();
        static readonly List<RibbonHost> ribbons = new List<RibbonHost>();
        static bool closed;

        [STAThread]
        static int Main(string[] args)
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            string addinPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TaldaLor.AddIn.dll"), script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--addin" && i + 1 < args.Length) addinPath = args[++i];
                else if (args[i] == "--help" || args[i] == "-h") { Console.WriteLine("usage: mono ExcelHost.exe [--addin PATH] [SCRIPT]"); return 0; }
                else script = args[i];
            }

            // exceptions that escape add-in code on the UI thread or other threads are printed, as Excel survives them
            WinForms.Application.SetUnhandledExceptionMode(WinForms.UnhandledExceptionMode.CatchException);
            WinForms.Application.ThreadException += (s, e) => Report("UI event", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Report("thread", e.ExceptionObject as Exception);

            app = new ExcelStandIn.Application { Engine = engine };
            ExcelDnaUtil.Application = app;
            app.Workbooks.Add();
            app.TakeChanged();

            addinPath = Path.GetFullPath(addinPath);
            ExcelDnaUtil.XllPath = addinPath;
            try { LoadAddIn(addinPath); }
            catch (Exception ex) { Console.Error.WriteLine("cannot load add-in " + addinPath + ": " + ex.Message); return 1; }
            RunMacros();
            Dialogs.Start();
            // Window messages and add-in timers run only inside Idle, which is called after each
            // command and during wait. Unlike Excel, whose idle UI thread runs them continuously,
            // a timer here never ticks while the host waits for the next input line.
            Idle(300);

            TextReader input = script != null ? new StreamReader(script) : Console.In;
            bool echo = script != null;
            while (!closed)
            {
                if (!echo) { Console.Write("> "); Console.Out.Flush(); }
                string line = input.ReadLine();
                if (line == null) break;
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (echo) Console.WriteLine("> " + line);
                string cmd = line.Split(' ')[0].ToLowerInvariant();
                try { Execute(line); }
                catch (Exception ex) { Console.Error.WriteLine("error: " + (ex is TargetInvocationException t && t.InnerException != null ? t.InnerException.Message : ex.Message)); }
                RunMacros();
                Idle(0);
                Recalculate();
                if (cmd != "answer") Dialogs.DropUnused();
                Console.Out.Flush();
            }
            Quit();
            return 0;
        }

        static void Quit()
        {
            if (closed) return;
            closed = true;
            // AutoClose runs here whenever input ends or quit is typed. Excel-DNA calls it when
            // the add-in is removed through the Add-Ins dialog, not when Excel itself exits.
            foreach (var a in addIns) Guard("AutoClose", () => { a.AutoClose(); return null; });
        }

        // ---------------------------------------------------------------- loading
        static void LoadAddIn(string path)
        {
            var asm = Assembly.LoadFrom(path);
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
                foreach (var le in ex.LoaderExceptions.Take(5)) Console.Error.WriteLine("type load: " + le.Message);
            }
            foreach (var t in types.Where(t => t.IsPublic || t.IsNestedPublic))
            {
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    // Only methods that carry ExcelFunction are registered here. Excel-DNA by
                    // default also exports unmarked public static methods unless ExplicitExports
                    // is set.
                    var f = m.GetCustomAttribute<ExcelFunctionAttribute>();
                    if (f != null) engine.Functions[f.Name ?? m.Name] = m;
                    var c = m.GetCustomAttribute<ExcelCommandAttribute>();
                    if (c != null)
                    {
                        commandList.Add((c.Name ?? m.Name, c.ShortCut, m));
                        commands[c.Name ?? m.Name] = m;
                        if (c.ShortCut != null) commands[c.ShortCut] = m;
                    }
                }
            }
            // Excel-DNA calls AutoOpen once the functions are registered, then loads the ribbon
            foreach (var t in types.Where(t => t.IsClass && !t.IsAbstract && typeof(IExcelAddIn).IsAssignableFrom(t)))
            {
                var a = (IExcelAddIn)Guard("create " + t.Name, () => Activator.CreateInstance(t));
                if (a == null) continue;
                addIns.Add(a);
                Guard("AutoOpen", () => { a.AutoOpen(); return null; });
            }
            foreach (var t in types.Where(t => t.IsClass && !t.IsAbstract && typeof(ExcelRibbon).IsAssignableFrom(t)))
            {
                var r = Guard("create " + t.Name, () => Activator.CreateInstance(t)) as ExcelRibbon;
                if (r == null) continue;
                var host = new RibbonHost(r);
                ribbons.Add(host);
                Guard("GetCustomUI", () => { host.Load(); return null; });
            }
        }

        /// <summary>Runs an add-in callback; what it throws is printed to stderr and the host goes on.</summary>
        internal static object Guard(string where, Func<object> f)
        {
            try { return f(); }
            catch (Exception ex) { Report(where, ex); return null; }
        }

        static string lastReport;
        internal static void Report(string where, Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            string text = "exception in " + where + ": " + ex;
            if (text == lastReport) return;   // a timer failing on every tick is told once
            lastReport = text;
            Console.Error.WriteLine(text);
        }

        /// <summary>Runs the macros queued with ExcelAsyncUtil.QueueAsMacro, in order, as Excel does when idle.</summary>
        static void RunMacros()
        {
            for (int n = 0; n < 10000; n++)
            {
                var macro = ExcelAsyncUtil.Dequeue();
                if (macro == null) return;
                Guard("queued macro", () => { macro(); return null; });
            }
        }

        /// <summary>Excel idles between commands: window messages and the add-in's timers run (for at least ms).
        /// What a timer throws is printed once, as Excel survives it.</summary>
        static void Idle(int ms)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            do
            {
                try { WinForms.Application.DoEvents(); } catch (Exception ex) { Report("UI event", ex); }
                if (ms > 0) Thread.Sleep(20);
            } while (DateTime.UtcNow < until);
        }

        static void Recalculate()
        {
            if (app.TakeChanged() && Convert.ToInt32(app.Calculation) != Xl.CalculationManual)
            {
                app.CalculateAll();
                app.TakeChanged();
            }
        }

        // ---------------------------------------------------------------- commands
        static void Execute(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string first = rest.Split(' ')[0], after = rest.Length > first.Length ? rest.Substring(first.Length + 1) : "";
            switch (cmd)
            {
                case "sheet":
                    var wb = app.ActiveWorkbook ?? app.Workbooks.Add();
                    Worksheet ws;
                    try { ws = wb.Worksheets[rest]; }
                    catch (Exception) { ws = wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]); ws.Name = rest; }
                    ws.Activate();
                    break;
                case "set":
                    Write(Ref(first), after);
                    // Every sheet is recalculated here even when Calculation is manual, unlike
                    // Excel, which in manual mode leaves dependent formulas stale after an entry
                    // until a recalculation is asked for.
                    app.CalculateAll();
                    break;
                case "row":
                    var vals = after.Split('|');
                    var start = Ref(first);
                    for (int k = 0; k < vals.Length; k++) Write(start.Offset(0, k), vals[k].Trim());
                    app.CalculateAll();
                    break;
                case "format":
                    Ref(first).NumberFormat = after;
                    break;
                case "select":
                    var sel = app.ParseReference(rest);
                    if (sel.Worksheet != app.ActiveSheet) sel.Worksheet.Activate();
                    sel.Select();
                    break;
                case "group":
                    var book = app.ActiveWorkbook;
                    var names = rest.Split(',').Select(n => n.Trim()).ToList();
                    book.Worksheets[names[0]].Select();
                    foreach (var n in names.Skip(1)) book.Worksheets[n].Select(false);
                    break;
                case "click":
                case "toggle":
                    var found = ribbons.Select(r => (r, c: r.Find(first))).FirstOrDefault(x => x.c != null);
                    if (found.c == null) { Console.Error.WriteLine("no ribbon control '" + first + "'"); break; }
                    if (cmd == "click") found.r.Click(found.c);
                    else found.r.Toggle(found.c, after.Trim().ToLowerInvariant() is string st && (st == "on" || st == "true" || st == "1"));
                    break;
                case "key":
                    if (!commands.TryGetValue(rest, out var m)) { Console.Error.WriteLine("no command with shortcut or name '" + rest + "'"); break; }
                    Guard(rest, () => m.Invoke(null, null));
                    break;
                case "ribbon":
                    foreach (var r in ribbons)
                        foreach (var c in r.Controls)
                            Console.WriteLine(string.Join("  ", new[] {
                                c.Id, c.Kind + (c.Where != null ? " in " + c.Where : ""), c.Label ?? "-",
                                c.Image == null ? "no image" : c.Image.Value ? "image" : "image missing",
                                c.Pressed == null ? null : c.Pressed.Value ? "pressed" : "not pressed" }.Where(x => x != null)));
                    break;
                case "functions":
                    foreach (var f in engine.Functions.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                        Console.WriteLine(f.Key + "(" + string.Join(", ", f.Value.GetParameters().Select(p => p.Name)) + ")");
                    foreach (var c in commandList) Console.WriteLine("command " + c.name + (c.shortcut != null ? "  " + c.shortcut : ""));
                    break;
                case "calc":
                    app.CalculateAll();
                    break;
                case "show":
                    if (app.ActiveSheet == null) { Console.WriteLine("(no workbook)"); break; }
                    Console.Write(Listing.Sheet(app.ActiveSheet, rest.Length > 0 ? app.ParseReference(rest) : null));
                    break;
                case "sheets":
                    foreach (Workbook b in app.Workbooks)
                    {
                        Console.WriteLine((b == app.ActiveWorkbook ? "* " : "  ") + b.Name + (b.Path.Length > 0 ? "  " + b.FullName : ""));
                        var selected = new List<Worksheet>();
                        if (b == app.ActiveWorkbook) foreach (Worksheet s in app.ActiveWindow.SelectedSheets) selected.Add(s);
                        foreach (Worksheet s in b.Worksheets)
                            Console.WriteLine("    " + (s == b.ActiveSheet ? "* " : selected.Contains(s) ? "+ " : "  ") + s.Name
                                              + (Convert.ToInt32(s.Visible) == Xl.SheetVisible ? "" : "  hidden") + "  used " + s.UsedRange.Address);
                    }
                    break;
                case "wait":
                    double secs = double.Parse(rest, CultureInfo.InvariantCulture);
                    var until = DateTime.UtcNow.AddSeconds(secs);
                    while (DateTime.UtcNow < until)
                    {
                        Idle(0);
                        RunMacros();
                        Thread.Sleep(50);
                    }
                    break;
                case "answer":
                    Dialogs.Queue(rest);
                    break;
                case "quit":
                case "exit":
                    Quit();
                    break;
                default:
                    Console.Error.WriteLine("unknown command '" + cmd + "' (sheet, set, row, format, select, group, click, toggle, key, ribbon, functions, calc, show, sheets, wait, answer, quit)");
                    break;
            }
        }

        static ExcelStandIn.Range Ref(string text)
        {
            if (app.ActiveSheet == null) app.Workbooks.Add();
            return app.ParseReference(text);
        }

        /// <summary>A typed value: a number (invariant culture), TRUE/FALSE, a formula "=...", "text" kept exactly, else text; empty clears.</summary>
        static void Write(ExcelStandIn.Range target, string value)
        {
            // Unlike Excel, numbers are read in the invariant culture rather than the user's
            // locale. Surrounding double quotes are stripped to force text, whereas Excel keeps
            // typed quotes as part of the text and forces text with a leading apostrophe.
            bool quoted = value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\"");
            if (value.Length == 0) target.ClearContents();
            else if (!quoted && value.StartsWith("=")) target.Formula = value;
            else if (!quoted && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) target.Value2 = d;
            else if (!quoted && (value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || value.Equals("FALSE", StringComparison.OrdinalIgnoreCase)))
                target.Value2 = value.ToUpperInvariant() == "TRUE";
            else
            {
                // text stays text even when it looks like a number or a formula
                string text = quoted ? value.Substring(1, value.Length - 2) : value;
                foreach (ExcelStandIn.Range cell in target.Cells)
                    new ExcelReference(cell.Row - 1, cell.Row - 1, cell.Column - 1, cell.Column - 1, cell.Worksheet.Id).SetValue(text);
            }
        }
    }
}
