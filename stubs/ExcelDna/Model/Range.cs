/*
 * Stand-in for Excel's Range object (and its Areas, Font and Interior): one or more blocks of
 * cells on one sheet, read and written as Excel's COM object model does it late-bound — Row,
 * Column and Count are int, a multi-cell Value2 / Formula is a 1-based object[,], Address works as
 * a property ("$A$1") and as a call (Address(false, false)), SpecialCells throws when nothing
 * matches, ListObject / Find give null where Excel gives Nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelDna.Integration;

namespace ExcelStandIn
{
    /// <summary>
    /// Wraps a list of rectangles on one Worksheet and reads or writes that sheet's cell store
    /// through them. RangeKind decides whether indexing, counting and enumeration step by cell, row
    /// or column. Reads go through Block, which gives one value or a 1-based array of the first
    /// area, or through Uniform, which gives one value when all positions agree and null otherwise.
    /// Writes go through Write and Style, and several of them end with App.Changed(). Areas over
    /// 200000 cells are walked only through their stored cells. FormulaText moves relative A1
    /// references when a formula is filled or pasted.
    /// </summary>
    public enum RangeKind { Cells, Rows, Columns }

    public class Range : DynamicObject, IEnumerable
    {
        internal readonly Worksheet Sheet;
        internal readonly List<Rect> Areas_;
        internal readonly RangeKind Kind;
        const int Big = 200000;

        internal Range(Worksheet ws, Rect r, RangeKind kind = RangeKind.Cells) : this(ws, new List<Rect> { r }, kind) { }
        internal Range(Worksheet ws, List<Rect> areas, RangeKind kind = RangeKind.Cells)
        {
            if (areas.Count == 0) throw new ArgumentException("a range needs a block of cells");
            Sheet = ws; Areas_ = areas; Kind = kind;
        }

        Rect First => Areas_[0];
        Application App => Sheet.Application;

        public Worksheet Worksheet => Sheet;
        public Worksheet Parent => Sheet;
        public Application Application => App;

        // ---------------------------------------------------------------- position and shape
        public int Row => First.R1;
        public int Column => First.C1;
        public int Count => (int)Math.Min(int.MaxValue, CountLarge);
        public long CountLarge => Kind == RangeKind.Rows ? First.Rows : Kind == RangeKind.Columns ? First.Cols : Areas_.Sum(a => a.Count);
        public Range Rows => new Range(Sheet, Areas_, RangeKind.Rows);
        public Range Columns => new Range(Sheet, Areas_, RangeKind.Columns);
        public Range Cells => new Range(Sheet, Areas_, RangeKind.Cells);
        public Areas Areas => new Areas(this);
        public Range EntireRow => new Range(Sheet, Areas_.Select(a => new Rect(a.R1, 1, a.R2, Xl.MaxCols)).ToList(), RangeKind.Rows);
        public Range EntireColumn => new Range(Sheet, Areas_.Select(a => new Rect(1, a.C1, Xl.MaxRows, a.C2)).ToList(), RangeKind.Columns);

        public string Address => GetAddress(true, true, false);

        /// <summary>Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External): "A1", "[Book1]Sheet1!$A$1:$H$9".</summary>
        public string GetAddress(bool rowAbs, bool colAbs, bool external)
        {
            string a = string.Join(",", Areas_.Select(r => A1.Address(r, rowAbs, colAbs)));
            return external ? A1.SheetPrefix(Sheet.Parent.Name, Sheet.Name) + a : a;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            switch (binder.Name)
            {
                case "Address":
                    // positional or named: RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo
                    var named = binder.CallInfo.ArgumentNames;
                    object Arg(string name, int pos)
                    {
                        int n = named.IndexOf(name);
                        if (n >= 0) return args[args.Length - named.Count + n];
                        return pos < args.Length - named.Count ? args[pos] : null;
                    }
                    bool Flag(object o, bool dflt) => o == null || o == Type.Missing ? dflt : Convert.ToBoolean(o);
                    // ReferenceStyle and RelativeTo are never read, so an R1C1 request still gives
                    // an A1 address, while Excel honours both.
                    result = GetAddress(Flag(Arg("RowAbsolute", 0), true), Flag(Arg("ColumnAbsolute", 1), true), Flag(Arg("External", 3), false));
                    return true;
                case "Range":
                    result = Relative(args[0], args.Length > 1 ? args[1] : null);
                    return true;
                case "Columns":
                case "Rows":
                case "Cells":
                case "Item":
                    var view = binder.Name == "Columns" ? Columns : binder.Name == "Rows" ? Rows : this;
                    result = view[args[0], args.Length > 1 ? args[1] : null];
                    return true;
            }
            return false;
        }

        /// <summary>Cells[r, c] relative to the top-left (1-based), Cells[i] row-major; Rows[i], Columns[i] or Columns["B"].</summary>
        public Range this[object a, object b = null]
        {
            get
            {
                var f = First;
                if (Kind == RangeKind.Rows || Kind == RangeKind.Columns)
                {
                    if (a is string s)
                    {
                        string t = Kind == RangeKind.Columns && !s.Contains(":") ? s + ":" + s : s;
                        if (!A1.TryParseArea(t, out Rect x)) throw A1.Fail("'" + s + "' is not a reference");
                        return Kind == RangeKind.Columns
                            ? new Range(Sheet, new Rect(f.R1, f.C1 + x.C1 - 1, f.R2, f.C1 + x.C2 - 1), Kind)
                            : new Range(Sheet, new Rect(f.R1 + x.R1 - 1, f.C1, f.R1 + x.R2 - 1, f.C2), Kind);
                    }
                    int i = Convert.ToInt32(a);
                    return Kind == RangeKind.Columns ? new Range(Sheet, new Rect(f.R1, f.C1 + i - 1, f.R2, f.C1 + i - 1), Kind)
                                                     : new Range(Sheet, new Rect(f.R1 + i - 1, f.C1, f.R1 + i - 1, f.C2), Kind);
                }
                int r, c;
                if (b == null || b == Type.Missing)
                {
                    long i = Convert.ToInt64(a) - 1;
                    r = f.R1 + (int)(i / f.Cols); c = f.C1 + (int)(i % f.Cols);
                }
                else
                {
                    r = f.R1 + Convert.ToInt32(a) - 1;
                    c = b is string letters ? A1.ColNumber(letters) : f.C1 + Convert.ToInt32(b) - 1;
                }
                return Cell(r, c);
            }
        }


        Range Cell(int r, int c)
        {
            if (r < 1 || c < 1 || r > Xl.MaxRows || c > Xl.MaxCols) throw A1.Fail("the cell is outside the sheet");
            return new Range(Sheet, new Rect(r, c, r, c));
        }

        public Range Offset(object RowOffset = null, object ColumnOffset = null)
        {
            int dr = RowOffset == null || RowOffset == Type.Missing ? 0 : Convert.ToInt32(RowOffset);
            int dc = ColumnOffset == null || ColumnOffset == Type.Missing ? 0 : Convert.ToInt32(ColumnOffset);
            var f = First;
            if (f.R1 + dr < 1 || f.C1 + dc < 1 || f.R2 + dr > Xl.MaxRows || f.C2 + dc > Xl.MaxCols) throw A1.Fail("Offset leaves the sheet");
            return new Range(Sheet, new Rect(f.R1 + dr, f.C1 + dc, f.R2 + dr, f.C2 + dc));
        }

        public Range Resize(object RowSize = null, object ColumnSize = null)
        {
            var f = First;
            int rows = RowSize == null || RowSize == Type.Missing ? f.Rows : Convert.ToInt32(RowSize);
            int cols = ColumnSize == null || ColumnSize == Type.Missing ? f.Cols : Convert.ToInt32(ColumnSize);
            if (rows < 1 || cols < 1 || f.R1 + rows - 1 > Xl.MaxRows || f.C1 + cols - 1 > Xl.MaxCols) throw A1.Fail("Resize leaves the sheet");
            return new Range(Sheet, new Rect(f.R1, f.C1, f.R1 + rows - 1, f.C1 + cols - 1));
        }

        /// <summary>range.Range("A1") is relative to the range's top-left (a call only: C# allows no member named as its class).</summary>
        internal Range Relative(object cell1, object cell2)
        {
            var inner = Sheet.Range(cell1, cell2);
            return new Range(Sheet, inner.Areas_.Select(x => new Rect(x.R1 + Row - 1, x.C1 + Column - 1, x.R2 + Row - 1, x.C2 + Column - 1)).ToList());
        }

        /// <summary>The block around the first cell bounded by empty rows and columns.</summary>
        public Range CurrentRegion
        {
            get
            {
                var r = new Rect(Row, Column, Row, Column);
                bool grown = true;
                while (grown)
                {
                    grown = false;
                    int r1 = Math.Max(1, r.R1 - 1), r2 = Math.Min(Xl.MaxRows, r.R2 + 1), c1 = Math.Max(1, r.C1 - 1), c2 = Math.Min(Xl.MaxCols, r.C2 + 1);
                    foreach (var kv in Sheet.Store)
                    {
                        if (!kv.Value.HasContent) continue;
                        int rr = Worksheet.KeyRow(kv.Key), cc = Worksheet.KeyCol(kv.Key);
                        if (rr < r1 || rr > r2 || cc < c1 || cc > c2 || r.Contains(rr, cc)) continue;
                        r = new Rect(Math.Min(r.R1, rr), Math.Min(r.C1, cc), Math.Max(r.R2, rr), Math.Max(r.C2, cc));
                        grown = true;
                    }
                }
                return new Range(Sheet, r);
            }
        }

        /// <summary>The table this range's first cell lies in, or null.</summary>
        public ListObject ListObject => Sheet.Tables.FirstOrDefault(t => t.Rect.Contains(Row, Column));

        // ---------------------------------------------------------------- enumeration
        public IEnumerator GetEnumerator()
        {
            foreach (var a in Areas_)
            {
                if (Kind == RangeKind.Rows) for (int r = a.R1; r <= a.R2; r++) yield return new Range(Sheet, new Rect(r, a.C1, r, a.C2), Kind);
                else if (Kind == RangeKind.Columns) for (int c = a.C1; c <= a.C2; c++) yield return new Range(Sheet, new Rect(a.R1, c, a.R2, c), Kind);
                else for (int r = a.R1; r <= a.R2; r++) for (int c = a.C1; c <= a.C2; c++) yield return Cell(r, c);
            }
        }

        /// <summary>Every position of the range (cell may be null); for a huge block only the cells that exist.</summary>
        internal IEnumerable<(int r, int c, Cell cell)> Each(bool create)
        {
            foreach (var a in Areas_)
            {
                if (a.Count <= Big)
                {
                    for (int r = a.R1; r <= a.R2; r++)
                        for (int c = a.C1; c <= a.C2; c++)
                            yield return (r, c, create ? Sheet.GetOrAdd(r, c) : Sheet.Get(r, c));
                }
                else
                {
                    foreach (var kv in Sheet.Store.ToList())
                    {
                        int r = Worksheet.KeyRow(kv.Key), c = Worksheet.KeyCol(kv.Key);
                        if (a.Contains(r, c)) yield return (r, c, kv.Value);
                    }
                }
            }
        }

        bool Partial => Areas_.Any(a => a.Count > Big);

        /// <summary>One value for the range when every position agrees, else null (Excel's "mixed").</summary>
        object Uniform(Func<int, int, Cell, object> read)
        {
            object first = null; bool any = false;
            foreach (var (r, c, cell) in Each(false))
            {
                object v = read(r, c, cell);
                if (!any) { first = v; any = true; }
                else if (!Equals(first, v)) return null;
            }
            return first;
        }

        // ---------------------------------------------------------------- values and formulas
        object Block(Func<int, int, object> read)
        {
            var f = First;
            if (f.Count == 1) return read(f.R1, f.C1);
            var arr = (object[,])Array.CreateInstance(typeof(object), new[] { f.Rows, f.Cols }, new[] { 1, 1 });
            for (int r = 0; r < f.Rows; r++)
                for (int c = 0; c < f.Cols; c++)
                    arr[r + 1, c + 1] = read(f.R1 + r, f.C1 + c);
            return arr;
        }

        void Write(object value, Action<int, int, object> write)
        {
            foreach (var a in Areas_)
            {
                if (value is Array arr && arr.Rank <= 2)
                {
                    int rows = arr.Rank == 2 ? arr.GetLength(0) : 1, cols = arr.Rank == 2 ? arr.GetLength(1) : arr.GetLength(0);
                    int lb0 = arr.GetLowerBound(0), lb1 = arr.Rank == 2 ? arr.GetLowerBound(1) : 0;
                    for (int r = 0; r < a.Rows; r++)
                        for (int c = 0; c < a.Cols; c++)
                        {
                            object v = r < rows && c < cols ? (arr.Rank == 2 ? arr.GetValue(lb0 + r, lb1 + c) : arr.GetValue(lb0 + c)) : ExcelError.ExcelErrorNA;
                            write(a.R1 + r, a.C1 + c, v);
                        }
                }
                else if (a.Count > Big)
                {
                    // Excel can fill a block this large with one value, but this stub can only
                    // clear it.
                    if (value != null && !(value is ExcelEmpty)) throw A1.Fail("the stand-in does not fill " + a.Count + " cells");
                    foreach (var (r, c, _) in Each(false).ToList()) if (a.Contains(r, c)) write(r, c, null);
                }
                else
                    for (int r = a.R1; r <= a.R2; r++)
                        for (int c = a.C1; c <= a.C2; c++)
                            write(r, c, value);
            }
        }

        public object Value2
        {
            get => Block((r, c) => Values.ToValue2(Sheet.Get(r, c)?.Value));
            set => Write(value, (r, c, v) => Sheet.Enter(r, c, v));
        }

        /// <summary>
        /// Value behaves the same as Value2 here, while Excel's Value gives dates as Date and
        /// currency as Decimal where Value2 gives plain doubles.
        /// </summary>
        public object Value
        {
            get => Value2;
            set => Value2 = value;
        }

        public object Text => Uniform((r, c, cell) => Values.Text(cell?.Value));

        static string FormulaOf(Cell cell) => cell == null ? "" : cell.Formula ?? Values.Text(cell.Value);

        public object Formula
        {
            get => Block((r, c) => FormulaOf(Sheet.Get(r, c)));
            set
            {
                if (value is string s && s.StartsWith("=") && !(First.Count == 1 && Areas_.Count == 1))
                {
                    // one formula into many cells: relative references move with each cell, as in Excel
                    int r0 = Row, c0 = Column;
                    Write(null, (r, c, _) => Sheet.Enter(r, c, FormulaText.Shift(s, r - r0, c - c0)));
                }
                else Write(value, (r, c, v) => Sheet.Enter(r, c, v is string t ? t : Values.Normalize(v)));
            }
        }

        public object Formula2 { get => Formula; set => Formula = value; }
        /// <summary>
        /// FormulaLocal passes straight to Formula here, while Excel reads and writes it in the
        /// user's language and list separators.
        /// </summary>
        public object FormulaLocal { get => Formula; set => Formula = value; }

        public object HasFormula
        {
            get
            {
                long formulas = 0, total = Areas_.Sum(a => a.Count);
                foreach (var (_, _, cell) in Each(false)) if (cell?.Formula != null) formulas++;
                return formulas == 0 ? (object)false : formulas == total ? (object)true : null;
            }
        }

        public object NumberFormat
        {
            get => Uniform((r, c, cell) => cell?.NumberFormat ?? Sheet.FormatAt(r, c) ?? "General");
            set
            {
                string f = Convert.ToString(value);
                if (f == "General") f = null;
                foreach (var a in Areas_) if (a.FullCols) for (int c = a.C1; c <= a.C2; c++) { if (f == null) Sheet.ColumnFormats.Remove(c); else Sheet.ColumnFormats[c] = f; }
                foreach (var (_, _, cell) in Each(!Partial)) if (cell != null) cell.NumberFormat = f;
                App.Changed();
            }
        }
        /// <summary>
        /// NumberFormatLocal is the same as NumberFormat here, while Excel uses the user's language
        /// for it.
        /// </summary>
        public object NumberFormatLocal { get => NumberFormat; set => NumberFormat = value; }

        internal void Style(Action<Cell> set)
        {
            foreach (var (_, _, cell) in Each(!Partial)) if (cell != null) set(cell);
        }
        internal object StyleOf(Func<Cell, object> read) => Uniform((r, c, cell) => read(cell ?? new Cell()));

        public Font Font => new Font(this);
        public Interior Interior => new Interior(this);

        public object HorizontalAlignment
        {
            get => StyleOf(c => c.HAlign);
            set { int v = Convert.ToInt32(value); Style(c => c.HAlign = v); }
        }
        /// <summary>
        /// These six properties live only on this Range object, so a new Range for the same cells
        /// reads the defaults again and Listing never shows them, while Excel stores them on the
        /// sheet.
        /// </summary>
        public object VerticalAlignment { get; set; } = -4107;
        public object WrapText { get; set; } = false;
        public object IndentLevel { get; set; } = 0;
        public object ColumnWidth { get; set; } = 8.43;
        public object RowHeight { get; set; } = 15.0;
        public object Hidden { get; set; } = false;

        // merged cells
        public object MergeCells
        {
            get
            {
                bool all = Areas_.All(a => Sheet.Merged.Any(m => m.R1 == a.R1 && m.C1 == a.C1 && m.R2 == a.R2 && m.C2 == a.C2) ||
                                            (a.Count == 1 && Sheet.Merged.Any(m => m.Contains(a.R1, a.C1))));
                bool none = Areas_.All(a => !Sheet.Merged.Any(m => m.Intersect(a) != null));
                return all ? (object)true : none ? (object)false : null;
            }
            set { if (Convert.ToBoolean(value)) Merge(); else UnMerge(); }
        }

        public Range MergeArea
        {
            get
            {
                var m = Sheet.Merged.FirstOrDefault(x => x.Contains(Row, Column));
                return m.Rows > 0 && m.Contains(Row, Column) ? new Range(Sheet, m) : new Range(Sheet, new Rect(Row, Column, Row, Column));
            }
        }

        public void Merge(object Across = null)
        {
            foreach (var a in Areas_)
            {
                Sheet.Merged.RemoveAll(m => m.Intersect(a) != null);
                var parts = Across is bool across && across ? Enumerable.Range(a.R1, a.Rows).Select(r => new Rect(r, a.C1, r, a.C2)) : new[] { a };
                foreach (var p in parts)
                {
                    if (p.Count < 2) continue;
                    Sheet.Merged.Add(p);
                    // Excel keeps the top-left value only
                    foreach (var (r, c, cell) in new Range(Sheet, p).Each(false))
                        if (cell != null && (r != p.R1 || c != p.C1)) { cell.Value = null; cell.Formula = null; }
                }
            }
            App.Changed();
        }

        public void UnMerge()
        {
            foreach (var a in Areas_) Sheet.Merged.RemoveAll(m => m.Intersect(a) != null);
        }

        // ---------------------------------------------------------------- clearing and deleting
        public void ClearContents()
        {
            foreach (var (_, _, cell) in Each(false).ToList()) if (cell != null) { cell.Value = null; cell.Formula = null; cell.SpillAnchor = -1; }
            App.Changed();
        }

        public void ClearFormats()
        {
            Style(c => { c.NumberFormat = null; c.Bold = c.Italic = false; c.FontColor = c.Fill = null; c.FontSize = null; c.HAlign = Xl.General; });
            foreach (var a in Areas_) if (a.FullCols) for (int c = a.C1; c <= a.C2; c++) Sheet.ColumnFormats.Remove(c);
        }

        public void Clear()
        {
            foreach (var (r, c, _) in Each(false).ToList()) Sheet.Store.Remove(Worksheet.Key(r, c));
            foreach (var a in Areas_)
            {
                Sheet.Merged.RemoveAll(m => m.Intersect(a) != null);
                Sheet.Links.RemoveAll(h => a.Contains(h.Row, h.Column));
                if (a.FullCols) for (int c = a.C1; c <= a.C2; c++) Sheet.ColumnFormats.Remove(c);
            }
            App.Changed();
        }

        /// <summary>Delete(Shift): whole rows move up, whole columns move left, a block moves as Shift (or its shape) says.</summary>
        public void Delete(object Shift = null)
        {
            foreach (var a in Areas_.OrderByDescending(x => x.R1).ThenByDescending(x => x.C1))
            {
                if (a.FullRows) Sheet.DeleteRows(a.R1, a.R2);
                else if (a.FullCols) Sheet.DeleteCols(a.C1, a.C2);
                else
                {
                    int shift = Shift == null || Shift == Type.Missing ? (a.Rows > a.Cols ? -4159 : -4162) : Convert.ToInt32(Shift);
                    if (shift == -4159) Sheet.DeleteShiftLeft(a); else Sheet.DeleteShiftUp(a);
                }
            }
        }

        /// <summary>
        /// Does nothing, while Excel resizes the columns or rows to fit their contents.
        /// </summary>
        public void AutoFit() { }
        public void Calculate() { foreach (var (r, c, cell) in Each(false).ToList()) if (cell?.Formula != null) App.Compute(Sheet, r, c); }

        // ---------------------------------------------------------------- selection
        public void Select(object Replace = null)
        {
            CheckActiveSheet("Select");
            Sheet.selection = Areas_.ToList();
            Sheet.activeRow = Row; Sheet.activeCol = Column;
        }

        public void Activate()
        {
            CheckActiveSheet("Activate");
            if (Sheet.selection.Any(a => a.Contains(Row, Column))) { Sheet.activeRow = Row; Sheet.activeCol = Column; }
            else Select();
        }

        void CheckActiveSheet(string what)
        {
            if (App.ActiveSheet != Sheet) throw A1.Fail(what + " method of Range class failed: sheet '" + Sheet.Name + "' is not the active sheet");
        }

        // ---------------------------------------------------------------- copy / paste
        /// <summary>Copy(Destination) copies cells there; Copy() keeps them for PasteSpecial.</summary>
        public object Copy(object Destination = null)
        {
            if (Destination is Range d) { Paste(this, d, -4104); return true; }
            App.clipboard = this;
            App.CutCopyMode = 1;
            return true;
        }

        public object PasteSpecial(object Paste = null, object Operation = null, object SkipBlanks = null, object Transpose = null)
        {
            if (App.clipboard == null) throw A1.Fail("nothing was copied");
            // Operation, SkipBlanks and Transpose are ignored here, while Excel applies them.
            Range.Paste(App.clipboard, this, Paste == null || Paste == Type.Missing ? -4104 : Convert.ToInt32(Paste));
            return true;
        }

        static void Paste(Range from, Range to, int what)
        {
            var f = from.First;
            var cells = new List<(int, int, Cell)>();
            for (int r = f.R1; r <= f.R2; r++) for (int c = f.C1; c <= f.C2; c++) cells.Add((r - f.R1, c - f.C1, from.Sheet.Get(r, c)?.Clone()));
            foreach (var (dr, dc, src) in cells)
            {
                int r = to.Row + dr, c = to.Column + dc;
                var dst = to.Sheet.GetOrAdd(r, c);
                bool values = what == -4104 || what == -4163 || what == -4123, formats = what == -4104 || what == -4122;
                if (values)
                {
                    if (what != -4163 && src?.Formula != null) dst.Formula = FormulaText.Shift(src.Formula, r - f.R1 - dr, c - f.C1 - dc);
                    else dst.Formula = null;
                    dst.Value = src?.Value;
                }
                if (formats)
                {
                    var s = src ?? new Cell();
                    dst.NumberFormat = s.NumberFormat; dst.Bold = s.Bold; dst.Italic = s.Italic; dst.FontColor = s.FontColor;
                    dst.FontSize = s.FontSize; dst.Fill = s.Fill; dst.HAlign = s.HAlign;
                }
            }
            to.App.Changed();
        }

        // ---------------------------------------------------------------- SpecialCells / Find
        /// <summary>SpecialCells(xlCellTypeConstants=2 / xlCellTypeFormulas=-4123 / xlCellTypeBlanks=4 / xlCellTypeLastCell=11 /
        /// xlCellTypeVisible=12, value filter xlNumbers=1 | xlTextValues=2 | xlLogical=4 | xlErrors=16); throws when nothing matches.
        /// A one-cell range searches the whole used range, as Excel does.</summary>
        public Range SpecialCells(object Type, object Value = null)
        {
            int type = Convert.ToInt32(Type);
            int filter = Value == null || Value == System.Type.Missing ? 23 : Convert.ToInt32(Value);
            Rect used = Sheet.Used;
            if (type == 11) return new Range(Sheet, new Rect(used.R2, used.C2, used.R2, used.C2));
            var scope = CountLarge == 1 ? new List<Rect> { used } : Areas_.Select(a => a.Intersect(used)).Where(x => x != null).Select(x => x.Value).ToList();
            // Hidden is never stored, so the areas come back unchanged, while Excel leaves out
            // hidden rows and columns.
            if (type == 12) return new Range(Sheet, Areas_);
            var hits = new SortedSet<long>();
            foreach (var a in scope)
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                    {
                        var cell = Sheet.Get(r, c);
                        bool match;
                        if (type == 4) match = cell == null || !cell.HasContent;
                        else if (type == 2 || type == -4123)
                        {
                            // a spilled cell holds a formula's result, not a constant
                            match = cell != null && cell.HasContent && (cell.Formula != null || cell.SpillAnchor >= 0) == (type == -4123);
                            object v = cell?.Value;
                            int kind = v is double ? 1 : v is string ? 2 : v is bool ? 4 : v is ExcelError ? 16 : (type == -4123 ? 1 : 0);
                            match = match && (kind & filter) != 0;
                        }
                        else throw A1.Fail("SpecialCells type " + type + " is not in the stand-in");
                        if (match) hits.Add(Worksheet.Key(r, c));
                    }
            if (hits.Count == 0) throw A1.Fail("No cells were found.");
            return new Range(Sheet, Blocks(hits));
        }

        /// <summary>Groups cells into blocks: runs along each row, then runs of equal rows stacked.</summary>
        internal static List<Rect> Blocks(IEnumerable<long> keys)
        {
            var runs = new List<Rect>();
            foreach (var k in keys.OrderBy(x => x))
            {
                int r = Worksheet.KeyRow(k), c = Worksheet.KeyCol(k);
                if (runs.Count > 0 && runs[runs.Count - 1].R1 == r && runs[runs.Count - 1].C2 == c - 1)
                    runs[runs.Count - 1] = new Rect(r, runs[runs.Count - 1].C1, r, c);
                else runs.Add(new Rect(r, c, r, c));
            }
            var blocks = new List<Rect>();
            foreach (var run in runs)
            {
                int i = blocks.FindIndex(b => b.R2 == run.R1 - 1 && b.C1 == run.C1 && b.C2 == run.C2);
                if (i >= 0) blocks[i] = new Rect(blocks[i].R1, run.C1, run.R2, run.C2); else blocks.Add(run);
            }
            return blocks;
        }

        /// <summary>Find(What, After, LookIn, LookAt, SearchOrder xlByRows=1/xlByColumns=2, SearchDirection xlNext=1/xlPrevious=2, MatchCase):
        /// the first match after After, wrapping round; null when none.</summary>
        public Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null,
                          object SearchDirection = null, object MatchCase = null, object MatchByte = null, object SearchFormat = null)
        {
            // MatchByte and SearchFormat are ignored, and any option left out falls back to the
            // same default on every call, while Excel carries LookIn, LookAt, SearchOrder and
            // MatchByte over from the previous Find.
            string what = Convert.ToString(What);
            bool whole = LookAt != null && LookAt != Type.Missing && Convert.ToInt32(LookAt) == 1;
            bool byCols = SearchOrder != null && SearchOrder != Type.Missing && Convert.ToInt32(SearchOrder) == 2;
            bool previous = SearchDirection != null && SearchDirection != Type.Missing && Convert.ToInt32(SearchDirection) == 2;
            bool formulas = LookIn == null || LookIn == Type.Missing || Convert.ToInt32(LookIn) == -4123;
            bool matchCase = MatchCase is bool mc && mc;
            string pattern = Regex.Escape(what).Replace("\\*", ".*").Replace("\\?", ".");
            var rx = new Regex(whole ? "^" + pattern + "$" : pattern, matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);

            var found = Sheet.Store.Where(kv => kv.Value.HasContent && Areas_.Any(a => a.Contains(Worksheet.KeyRow(kv.Key), Worksheet.KeyCol(kv.Key))))
                .Where(kv => rx.IsMatch(formulas ? FormulaOf(kv.Value) : Values.Text(kv.Value.Value)))
                .Select(kv => (r: Worksheet.KeyRow(kv.Key), c: Worksheet.KeyCol(kv.Key)))
                .OrderBy(p => byCols ? p.c : p.r).ThenBy(p => byCols ? p.r : p.c).ToList();
            if (found.Count == 0) return null;
            var after = After is Range ar ? (r: ar.Row, c: ar.Column) : (r: Row, c: Column);
            long Pos((int r, int c) p) => byCols ? ((long)p.c << 21) + p.r : ((long)p.r << 15) + p.c;
            long at = Pos(after);
            var hit = previous ? found.LastOrDefault(p => Pos(p) < at) : found.FirstOrDefault(p => Pos(p) > at);
            if (hit.r == 0) hit = previous ? found[found.Count - 1] : found[0];
            return Cell(hit.r, hit.c);
        }

        // ---------------------------------------------------------------- geometry (standard widths, no rendering)
        public double Left => (Column - 1) * 48.0;
        public double Top => (Row - 1) * 15.0;
        public double Width => First.Cols * 48.0;
        public double Height => First.Rows * 15.0;

        public override string ToString() => Address;
    }

    public class Areas : IEnumerable
    {
        readonly Range range;
        internal Areas(Range r) { range = r; }
        public int Count => range.Areas_.Count;
        public Range this[object index] => new Range(range.Sheet, range.Areas_[Convert.ToInt32(index) - 1]);
        public IEnumerator GetEnumerator() => range.Areas_.Select(a => new Range(range.Sheet, a)).GetEnumerator();
    }

    public class Font
    {
        readonly Range range;
        internal Font(Range r) { range = r; }
        public object Bold { get => range.StyleOf(c => c.Bold); set { bool b = Convert.ToBoolean(value); range.Style(c => c.Bold = b); } }
        public object Italic { get => range.StyleOf(c => c.Italic); set { bool b = Convert.ToBoolean(value); range.Style(c => c.Italic = b); } }
        public object Color { get => range.StyleOf(c => c.FontColor ?? 0); set { int v = Convert.ToInt32(value); range.Style(c => c.FontColor = v); } }
        public object Size { get => range.StyleOf(c => c.FontSize ?? 11.0); set { double v = Convert.ToDouble(value); range.Style(c => c.FontSize = v); } }
        /// <summary>
        /// The name is kept only on this Font object, while Excel stores it on the cells.
        /// </summary>
        public object Name { get; set; } = "Calibri";
    }

    public class Interior
    {
        readonly Range range;
        internal Interior(Range r) { range = r; }
        /// <summary>A BGR colour; 16777215 (white) when there is no fill.</summary>
        public object Color { get => range.StyleOf(c => c.Fill ?? 16777215); set { int v = Convert.ToInt32(value); range.Style(c => c.Fill = v); } }
        /// <summary>xlNone (-4142) removes the fill.</summary>
        public object ColorIndex
        {
            // Any fill reads as 0 instead of its palette index, and setting any index other than
            // -4142 changes nothing, while Excel maps the index to a palette colour.
            get => range.StyleOf(c => c.Fill == null ? -4142 : 0);
            set { if (Convert.ToInt32(value) == -4142) range.Style(c => c.Fill = null); }
        }
        /// <summary>
        /// Pattern is kept only on this Interior object, while Excel stores it on the cells.
        /// </summary>
        public object Pattern { get; set; } = 1;
    }

    /// <summary>Cell references inside formula text: moving relative ones, and ConvertFormula's absolute/relative forms.</summary>
    public static class FormulaText
    {
        // a cell reference not inside a name, not followed by "(" (a function such as LOG10) or "!" (a sheet name)
        static readonly Regex CellRx = new Regex(@"(?<![A-Za-z0-9_.$\\])(\$?)([A-Za-z]{1,3})(\$?)([0-9]{1,7})(?![A-Za-z0-9_(!\[])");

        /// <summary>Applies f to every reference outside "text", 'sheet names' and [brackets].</summary>
        public static string Map(string formula, Func<bool, string, bool, int, string> f)
        {
            var sb = new System.Text.StringBuilder();
            int i = 0;
            while (i < formula.Length)
            {
                char ch = formula[i];
                if (ch == '"' || ch == '\'' || ch == '[')
                {
                    char close = ch == '[' ? ']' : ch;
                    int j = formula.IndexOf(close, i + 1);
                    while (j >= 0 && ch != '[' && j + 1 < formula.Length && formula[j + 1] == close) j = formula.IndexOf(close, j + 2);
                    j = j < 0 ? formula.Length - 1 : j;
                    sb.Append(formula, i, j - i + 1);
                    i = j + 1;
                    continue;
                }
                int k = i;
                while (k < formula.Length && formula[k] != '"' && formula[k] != '\'' && formula[k] != '[') k++;
                string part = formula.Substring(i, k - i);
                sb.Append(CellRx.Replace(part, m =>
                {
                    int col = A1.ColNumber(m.Groups[2].Value);
                    if (col > Xl.MaxCols) return m.Value;
                    return f(m.Groups[1].Value == "$", m.Groups[2].Value.ToUpperInvariant(), m.Groups[3].Value == "$", int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture));
                }));
                i = k;
            }
            return sb.ToString();
        }

        /// <summary>Moves the relative parts of every reference by (dr, dc); a reference pushed off the sheet becomes #REF!.</summary>
        public static string Shift(string formula, int dr, int dc)
        {
            if (dr == 0 && dc == 0) return formula;
            return Map(formula, (colAbs, col, rowAbs, row) =>
            {
                int c = colAbs ? A1.ColNumber(col) : A1.ColNumber(col) + dc, r = rowAbs ? row : row + dr;
                if (c < 1 || r < 1 || c > Xl.MaxCols || r > Xl.MaxRows) return "#REF!";
                return (colAbs ? "$" : "") + A1.Col(c) + (rowAbs ? "$" : "") + r;
            });
        }

        /// <summary>ToAbsolute: 1 xlAbsolute ($A$1), 2 xlAbsRowRelColumn (A$1), 3 xlRelRowAbsColumn ($A1), 4 xlRelative (A1).</summary>
        public static string Convert(string formula, int toAbsolute)
        {
            bool rowAbs = toAbsolute == 1 || toAbsolute == 2, colAbs = toAbsolute == 1 || toAbsolute == 3;
            return Map(formula, (_, col, __, row) => (colAbs ? "$" : "") + col + (rowAbs ? "$" : "") + row);
        }
    }
}
