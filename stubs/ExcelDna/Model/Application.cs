/*
 * Stand-in for Excel's Application object (what ExcelDnaUtil.Application returns), its active
 * window and WorksheetFunction: the open workbooks, the active sheet / cell / selection, the
 * settings macros switch (ScreenUpdating, DisplayAlerts, Calculation, EnableEvents), Intersect /
 * Union, InputBox, ConvertFormula, and formula computation through the host's engine (array
 * results spill down and right).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ExcelStandIn
{
    /// <summary>Computes a formula; the host supplies it. False when the formula is not one the host computes.</summary>
    public interface IFormulaEngine
    {
        bool TryEvaluate(Worksheet sheet, int row, int col, string formula, out object result);
    }

    public class Application
    {
        internal Workbook activeBook;
        internal Range clipboard;
        bool changed;

        public Application() { Workbooks = new Workbooks(this); }

        public IFormulaEngine Engine { get; set; }
        public Workbooks Workbooks { get; }
        public Application Parent => this;
        public string Name => "Microsoft Excel";
        public string Version => "16.0";
        /// <summary>
        /// Always 0 here, whereas Excel returns the handle of its main window.
        /// </summary>
        public int Hwnd => 0;
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool Interactive { get; set; } = true;
        public object StatusBar { get; set; } = false;
        public object CutCopyMode { get; set; } = false;
        public object Cursor { get; set; } = -4143;
        /// <summary>xlCalculationAutomatic (-4105) or xlCalculationManual (-4135).</summary>
        public object Calculation { get; set; } = Xl.CalculationAutomatic;

        public Workbook ActiveWorkbook => activeBook;
        public Worksheet ActiveSheet => activeBook?.active;
        public Sheets Worksheets => activeBook?.Worksheets;
        public Sheets Sheets => activeBook?.Sheets;
        public Window ActiveWindow => activeBook == null ? null : new Window(activeBook);
        public WorksheetFunction WorksheetFunction => new WorksheetFunction();

        public Range ActiveCell
        {
            get { var ws = ActiveSheet; return ws == null ? null : new Range(ws, new Rect(ws.activeRow, ws.activeCol, ws.activeRow, ws.activeCol)); }
        }

        public Range Selection
        {
            get { var ws = ActiveSheet; return ws == null ? null : new Range(ws, ws.selection.ToList()); }
        }

        public Range Cells => ActiveSheet?.Cells;
        public Range Range(object Cell1, object Cell2 = null) => ActiveSheet.Range(Cell1, Cell2);

        // ---------------------------------------------------------------- Intersect / Union
        static IEnumerable<Range> Ranges(params object[] args) => args.OfType<Range>();

        /// <summary>The cells common to all ranges, or null when they share none.</summary>
        public Range Intersect(object Arg1, object Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null)
        {
            var list = Ranges(Arg1, Arg2, Arg3, Arg4, Arg5, Arg6).ToList();
            if (list.Select(r => r.Sheet).Distinct().Count() > 1) throw A1.Fail("Intersect of ranges on different sheets");
            var areas = list[0].Areas_;
            foreach (var r in list.Skip(1))
                areas = areas.SelectMany(a => r.Areas_.Select(b => a.Intersect(b))).Where(x => x != null).Select(x => x.Value).ToList();
            return areas.Count == 0 ? null : new Range(list[0].Sheet, areas);
        }

        /// <summary>All areas of all ranges (on one sheet) as one multi-area range.</summary>
        public Range Union(object Arg1, object Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null)
        {
            var list = Ranges(Arg1, Arg2, Arg3, Arg4, Arg5, Arg6).ToList();
            if (list.Select(r => r.Sheet).Distinct().Count() > 1) throw A1.Fail("Union of ranges on different sheets");
            return new Range(list[0].Sheet, list.SelectMany(r => r.Areas_).ToList());
        }

        // ---------------------------------------------------------------- InputBox / ConvertFormula
        /// <summary>Application.InputBox: Type 1 number (double), 2 text, 8 range reference (a Range); Cancel gives false.</summary>
        public object InputBox(object Prompt, object Title = null, object Default = null, object Left = null, object Top = null,
                               object HelpFile = null, object HelpContextID = null, object Type = null)
        {
            int type = Type == null || Type == System.Type.Missing ? 2 : Convert.ToInt32(Type);
            string dflt = Default is Range r ? r.GetAddress(true, true, r.Sheet != ActiveSheet)
                        : Default == null || Default == System.Type.Missing ? "" : Values.Text(Values.Normalize(Default));
            string title = Title == null || Title == System.Type.Missing ? "Input" : Convert.ToString(Title);
            // Left, Top, HelpFile and HelpContextID are ignored here, whereas Excel places the
            // dialog at Left and Top.
            return InputPrompt.Ask(this, Convert.ToString(Prompt), title, dflt, type);
        }

        /// <summary>ConvertFormula(Formula, xlA1=1, xlA1=1, ToAbsolute 1..4): the A1 references in their new absolute/relative form.</summary>
        public object ConvertFormula(object Formula, object FromReferenceStyle, object ToReferenceStyle = null, object ToAbsolute = null, object RelativeTo = null)
        {
            string f = Convert.ToString(Formula);
            // Only A1 to A1 conversion is done; Excel also converts between the A1 and R1C1
            // styles, which this stub rejects with an error.
            if (Convert.ToInt32(FromReferenceStyle) != 1 || (ToReferenceStyle != null && ToReferenceStyle != System.Type.Missing && Convert.ToInt32(ToReferenceStyle) != 1))
                throw A1.Fail("the stand-in converts A1 references only");
            int abs = ToAbsolute == null || ToAbsolute == System.Type.Missing ? 1 : Convert.ToInt32(ToAbsolute);
            return FormulaText.Convert(f, abs);
        }

        /// <summary>A reference typed into an input box: "A1:C5", "$A$1,$C$1", "Sheet2!A1:B3", "'My sheet'!A1".</summary>
        public Range ParseReference(string text)
        {
            A1.SplitSheet(text, out string book, out string sheet, out string address);
            var wb = book == null ? activeBook : Workbooks.List.FirstOrDefault(w => string.Equals(w.Name, book, StringComparison.OrdinalIgnoreCase));
            var ws = sheet == null ? ActiveSheet : wb?.FindSheet(sheet);
            if (ws == null) throw A1.Fail("no sheet '" + sheet + "'");
            return new Range(ws, A1.ParseAreas(address));
        }

        // ---------------------------------------------------------------- calculation
        internal void Changed() { changed = true; }

        /// <summary>True once after a cell changed; the host recalculates then (automatic calculation).</summary>
        public bool TakeChanged() { bool c = changed; changed = false; return c; }

        /// <summary>
        /// Calculate, CalculateFull and CalculateFullRebuild all recompute every formula of every
        /// open workbook, while Excel's Calculate recomputes only cells marked for recalculation.
        /// </summary>
        public void Calculate() => CalculateAll();
        public void CalculateFull() => CalculateAll();
        public void CalculateFullRebuild() => CalculateAll();

        /// <summary>Every formula of every open workbook, in sheet and row order, repeated until results settle (at most 4 rounds).</summary>
        public void CalculateAll()
        {
            // Formulas run in stored key order and repeat until values settle, not in dependency
            // order as in Excel, so a chain that needs more than four rounds keeps older results.
            for (int round = 0; round < 4; round++)
            {
                string before = Snapshot();
                foreach (var wb in Workbooks.List.ToList())
                    foreach (var ws in wb.SheetList.ToList())
                        CalculateSheet(ws);
                if (Snapshot() == before) break;
            }
        }

        internal void CalculateSheet(Worksheet ws)
        {
            var formulas = ws.Store.Where(kv => kv.Value.Formula != null).Select(kv => kv.Key).OrderBy(k => k).ToList();
            foreach (var k in formulas) Compute(ws, Worksheet.KeyRow(k), Worksheet.KeyCol(k));
        }

        string Snapshot()
        {
            var sb = new StringBuilder();
            foreach (var wb in Workbooks.List)
                foreach (var ws in wb.SheetList)
                    foreach (var kv in ws.Store)
                        if (kv.Value.Formula != null || kv.Value.SpillAnchor >= 0) sb.Append(kv.Key).Append('=').Append(Values.Text(kv.Value.Value)).Append(';');
            return sb.ToString();
        }

        /// <summary>Computes one formula cell through the engine; an array result spills down and right
        /// unless a cell in the way holds something (then the formula shows #SPILL!).</summary>
        public void Compute(Worksheet ws, int r, int c)
        {
            var cell = ws.Get(r, c);
            if (cell?.Formula == null) return;
            long key = Worksheet.Key(r, c);
            if (cell.Spill is Rect old)
                for (int i = old.R1; i <= old.R2; i++)
                    for (int j = old.C1; j <= old.C2; j++)
                    {
                        var child = ws.Get(i, j);
                        if (child != null && child.SpillAnchor == key) { child.Value = null; child.SpillAnchor = -1; }
                    }
            cell.Spill = null;
            object result = null;
            // Without an engine, or for a formula the engine declines, the cell is left empty,
            // where Excel would compute a value or show an error.
            if (Engine == null || !Engine.TryEvaluate(ws, r, c, cell.Formula, out result)) { cell.Value = null; return; }
            if (result is Array arr && arr.Rank <= 2)
            {
                int rows = arr.Rank == 2 ? arr.GetLength(0) : 1, cols = arr.Rank == 2 ? arr.GetLength(1) : arr.GetLength(0);
                object At(int i, int j) => arr.Rank == 2 ? arr.GetValue(arr.GetLowerBound(0) + i, arr.GetLowerBound(1) + j) : arr.GetValue(arr.GetLowerBound(0) + j);
                if (rows == 0 || cols == 0) { cell.Value = ExcelDna.Integration.ExcelError.ExcelErrorValue; return; }
                if (rows == 1 && cols == 1) { cell.Value = Values.Normalize(At(0, 0)); return; }
                var block = new Rect(r, c, r + rows - 1, c + cols - 1);
                bool blocked = block.R2 > Xl.MaxRows || block.C2 > Xl.MaxCols;
                for (int i = 0; i < rows && !blocked; i++)
                    for (int j = 0; j < cols && !blocked; j++)
                        if ((i > 0 || j > 0) && ws.Get(r + i, c + j)?.HasContent == true) blocked = true;
                // #SPILL! is stored as text here, whereas Excel gives the cell an error value.
                if (blocked) { cell.Value = "#SPILL!"; return; }
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        object v = Values.Normalize(At(i, j));
                        if (i == 0 && j == 0) { cell.Value = v; continue; }
                        if (v == null) continue;
                        var child = ws.GetOrAdd(r + i, c + j);
                        child.Value = v; child.SpillAnchor = key;
                    }
                cell.Spill = block;
            }
            else cell.Value = Values.Normalize(result);
        }
    }

    /// <summary>The active workbook's window: selected sheets, panes, zoom, freeze panes (kept on the active sheet).</summary>
    public class Window
    {
        readonly Workbook book;
        internal Window(Workbook wb) { book = wb; }
        Worksheet Sheet => book.active;

        public Sheets SelectedSheets => new Sheets(book, book.SelectedSheets.ToList());
        public Worksheet ActiveSheet => Sheet;
        public Range ActiveCell => book.Application.ActiveWorkbook == book ? book.Application.ActiveCell : null;
        public Pane ActivePane => new Pane();
        public object Zoom { get; set; } = 100;
        /// <summary>
        /// Fixed at A1:T40, whereas Excel gives the cells actually shown in the window.
        /// </summary>
        public Range VisibleRange => new Range(Sheet, new Rect(1, 1, 40, 20));
        public bool DisplayRightToLeft { get => Sheet.DisplayRightToLeft; set => Sheet.DisplayRightToLeft = value; }
        public object DisplayGridlines { get; set; } = true;
        public int ScrollRow { get; set; } = 1;
        public int ScrollColumn { get; set; } = 1;
        public object WindowState { get; set; } = -4137;
        public string Caption => book.Name;
        public int SplitRow { get => Sheet.splitRow; set => Sheet.splitRow = value; }
        public int SplitColumn { get => Sheet.splitColumn; set => Sheet.splitColumn = value; }
        public bool FreezePanes { get => Sheet.frozen; set => Sheet.frozen = value; }

        /// <summary>Nothing is drawn on a screen, so no point is over a cell.</summary>
        public Range RangeFromPoint(object x, object y) => null;
    }

    public class Pane
    {
        /// <summary>
        /// Always 0, unlike Excel, which converts points to screen pixels for the pane.
        /// </summary>
        public int PointsToScreenPixelsX(object points) => 0;
        public int PointsToScreenPixelsY(object points) => 0;
        public int ScrollRow { get; set; } = 1;
        public int ScrollColumn { get; set; } = 1;
    }

    /// <summary>
    /// Only COUNTA is offered, unlike Excel's WorksheetFunction, which exposes most worksheet
    /// functions.
    /// </summary>
    public class WorksheetFunction
    {
        /// <summary>COUNTA: the non-empty cells of the ranges plus the other arguments given.</summary>
        public double CountA(object Arg1, object Arg2 = null, object Arg3 = null, object Arg4 = null, object Arg5 = null)
        {
            double n = 0;
            foreach (var a in new[] { Arg1, Arg2, Arg3, Arg4, Arg5 })
            {
                if (a is Range r) n += r.Each(false).Count(x => x.cell != null && x.cell.HasContent);
                else if (a != null && a != Type.Missing) n++;
            }
            return n;
        }
    }
}
