/*
 * Stand-in for Excel's Workbooks, Workbook, Worksheets/Sheets and Worksheet objects: sheets keep
 * their cells in memory, their own selection and active cell, and what the tools record on them
 * (tables, pivot tables, charts, hyperlinks, merged areas, frozen panes).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ExcelStandIn
{
    public class Workbooks : IEnumerable
    {
        internal readonly Application App;
        internal readonly List<Workbook> List = new List<Workbook>();
        int counter;
        internal Workbooks(Application app) { App = app; }

        public int Count => List.Count;
        public Workbook this[object index] => index is string s
            ? List.FirstOrDefault(w => string.Equals(w.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw A1.Fail("no workbook " + s)
            : List[Convert.ToInt32(index) - 1];
        public IEnumerator GetEnumerator() => List.GetEnumerator();

        /// <summary>A new workbook "BookN" with one sheet, made active.</summary>
        public Workbook Add(object Template = null)
        {
            // Template is ignored here, and the new book always starts with one sheet; in Excel,
            // Template can name a file or a sheet type to build the book from, and the sheet count
            // otherwise follows the SheetsInNewWorkbook setting.
            var wb = new Workbook(App, "Book" + ++counter);
            wb.AddSheet(null, -1);
            List.Add(wb);
            App.activeBook = wb;
            return wb;
        }

        internal Workbook AddEmpty(string name)
        {
            ++counter;
            var wb = new Workbook(App, name ?? "Book" + counter);
            List.Add(wb);
            App.activeBook = wb;
            return wb;
        }
    }

    public class Workbook
    {
        public Application Application { get; }
        internal readonly List<Worksheet> SheetList = new List<Worksheet>();
        internal Worksheet active;
        internal List<Worksheet> selected;   // ActiveWindow.SelectedSheets; null = the active sheet only
        int sheetCounter;

        internal Workbook(Application app, string name) { Application = app; Name = name; Path = ""; }

        public string Name { get; private set; }
        public string Path { get; private set; }
        public string FullName => Path.Length == 0 ? Name : System.IO.Path.Combine(Path, Name);
        public bool Saved { get; set; } = true;
        public Application Parent => Application;
        public Sheets Worksheets => new Sheets(this);
        public Sheets Sheets => new Sheets(this);
        public Worksheet ActiveSheet => active;

        public void Activate() { Application.activeBook = this; }

        internal Worksheet AddSheet(string name, int index)
        {
            if (name == null)
                do name = "Sheet" + ++sheetCounter; while (FindSheet(name) != null);
            var ws = new Worksheet(this, name);
            if (index < 0 || index > SheetList.Count) SheetList.Add(ws); else SheetList.Insert(index, ws);
            active = ws;
            selected = null;
            return ws;
        }

        internal Worksheet FindSheet(string name) =>
            SheetList.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        internal List<Worksheet> SelectedSheets => selected ?? new List<Worksheet> { active };

        /// <summary>Writes the sheets as the `show` listing (the stand-in renders nothing).</summary>
        public void SaveAs(object Filename, object FileFormat = null, object Password = null, object WriteResPassword = null,
                           object ReadOnlyRecommended = null, object CreateBackup = null, object AccessMode = null,
                           object ConflictResolution = null, object AddToMru = null, object TextCodepage = null,
                           object TextVisualLayout = null, object Local = null)
        {
            // FileFormat and the password, backup and access arguments are ignored, and the file
            // always holds the text listing; Excel writes the file in the format that FileFormat
            // names and applies the other options.
            string path = System.IO.Path.GetFullPath(Convert.ToString(Filename));
            Name = System.IO.Path.GetFileName(path);
            Path = System.IO.Path.GetDirectoryName(path);
            File.WriteAllText(path, Listing.Book(this));
            Saved = true;
        }

        /// <summary>
        /// A book that was never saved is only marked Saved here, and no file is written; Excel
        /// saves such a book under its default name in the current folder.
        /// </summary>
        public void Save() { if (Path.Length > 0) File.WriteAllText(FullName, Listing.Book(this)); Saved = true; }

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            // SaveChanges and Filename are ignored, and nothing is written; in Excel, SaveChanges
            // true saves the book first, and an unsaved book with SaveChanges omitted raises a
            // prompt.
            Application.Workbooks.List.Remove(this);
            if (Application.activeBook == this) Application.activeBook = Application.Workbooks.List.LastOrDefault();
        }

        /// <summary>
        /// Type is ignored, and the file gets the text listing rather than a PDF or XPS document as
        /// in Excel.
        /// </summary>
        public void ExportAsFixedFormat(object Type, object Filename = null, object Quality = null, object IncludeDocProperties = null,
                                        object IgnorePrintAreas = null, object From = null, object To = null, object OpenAfterPublish = null)
            => File.WriteAllText(Convert.ToString(Filename), Listing.Book(this));

        public PivotCaches PivotCaches() => new PivotCaches(this);

        // '[C:\dir\][Book.xlsx]Sheet 1'!A1 (quoted) or [Book.xlsx]Sheet1!A1 / C:\dir\[Book.xlsx]Sheet1!A1
        static readonly Regex LinkRx = new Regex(@"'((?:[^'\[]|'')*)\[([^\]]+)\](?:[^']|'')*'!|(?<![A-Za-z0-9_\]])([^'=(,!\[\s+\-*/&<>;{}""]*)\[([^\]]+)\][^'!()\s,+\-*/&=<>;\[\]]*!");
        static string LinkName(Match m) => m.Groups[2].Success ? m.Groups[1].Value + m.Groups[2].Value : m.Groups[3].Value + m.Groups[4].Value;

        /// <summary>LinkSources(xlExcelLinks): the workbooks that formulas refer to, or null (Empty) when none.</summary>
        public object LinkSources(object Type = null)
        {
            var found = new List<string>();
            foreach (var ws in SheetList)
                foreach (var cell in ws.Store.Values)
                    if (cell.Formula != null)
                        foreach (Match m in LinkRx.Matches(cell.Formula))
                        {
                            string link = LinkName(m);
                            if (!found.Contains(link, StringComparer.OrdinalIgnoreCase)) found.Add(link);
                        }
            // Excel hands a 1-based array; Mono's LINQ aborts the runtime on a 1-based object[*], so it is 0-based here
            return found.Count == 0 ? null : found.Cast<object>().ToArray();
        }

        /// <summary>BreakLink: every formula naming that workbook becomes its value.</summary>
        public void BreakLink(object Name, object Type = null)
        {
            string name = Convert.ToString(Name);
            foreach (var ws in SheetList)
                foreach (var cell in ws.Store.Values)
                    if (cell.Formula != null)
                        foreach (Match m in LinkRx.Matches(cell.Formula))
                            if (string.Equals(LinkName(m), name, StringComparison.OrdinalIgnoreCase))
                            { cell.Formula = null; break; }
        }
    }

    /// <summary>Worksheets / Sheets / SelectedSheets: 1-based or by name, enumerable, Add(Before, After).</summary>
    public class Sheets : IEnumerable
    {
        readonly Workbook book;
        readonly List<Worksheet> fixedList;
        internal Sheets(Workbook wb, List<Worksheet> list = null) { book = wb; fixedList = list; }
        List<Worksheet> Items => fixedList ?? book.SheetList;

        public int Count => Items.Count;
        public Worksheet this[object index]
        {
            get
            {
                if (index is string s) return Items.FirstOrDefault(w => string.Equals(w.Name, s, StringComparison.OrdinalIgnoreCase))
                                              ?? throw A1.Fail("Subscript out of range: no sheet '" + s + "'");
                int i = Convert.ToInt32(index);
                if (i < 1 || i > Items.Count) throw A1.Fail("Subscript out of range: sheet " + i);
                return Items[i - 1];
            }
        }
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

        /// <summary>A new sheet before the active one (or Before / After the given sheet); it becomes active.</summary>
        public Worksheet Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Count and Type are ignored, so exactly one worksheet is added; in Excel, Count adds
            // that many sheets, and Type can add a chart sheet or another kind of sheet.
            int index = book.SheetList.IndexOf(book.active);
            if (Before is Worksheet b) index = book.SheetList.IndexOf(b);
            else if (After is Worksheet a) index = book.SheetList.IndexOf(a) + 1;
            if (index < 0) index = book.SheetList.Count;
            var ws = book.AddSheet(null, index);
            book.Application.activeBook = book;
            return ws;
        }

        public void Select(object Replace = null) { book.selected = Items.ToList(); book.active = Items[0]; }
    }

    public class Worksheet : DynamicObject
    {
        static int nextId = 1;
        static readonly Dictionary<IntPtr, WeakReference> byId = new Dictionary<IntPtr, WeakReference>();

        internal readonly Dictionary<long, Cell> Store = new Dictionary<long, Cell>();
        internal readonly Dictionary<int, string> ColumnFormats = new Dictionary<int, string>();
        internal List<Rect> selection = new List<Rect> { new Rect(1, 1, 1, 1) };
        internal int activeRow = 1, activeCol = 1;
        string name;

        internal Worksheet(Workbook wb, string name)
        {
            Parent = wb; this.name = name;
            lock (byId) { Id = new IntPtr(nextId++); byId[Id] = new WeakReference(this); }
        }

        /// <summary>What ExcelReference.SheetId carries.</summary>
        public IntPtr Id { get; }
        internal static Worksheet FromId(IntPtr id)
        {
            lock (byId) return byId.TryGetValue(id, out var w) ? w.Target as Worksheet : null;
        }

        public Workbook Parent { get; }
        public Application Application => Parent.Application;
        public int Index => Parent.SheetList.IndexOf(this) + 1;
        public bool DisplayRightToLeft { get; set; }
        public object Visible { get; set; } = Xl.SheetVisible;
        /// <summary>
        /// Fixed at 8 and read-only here; in Excel this property can be set, and a default workbook
        /// gives 8.43.
        /// </summary>
        public int StandardWidth => 8;

        /// <summary>Setting a name that is empty, too long, has : \ / ? * [ ] or is taken throws, as Excel does.</summary>
        public string Name
        {
            get => name;
            set
            {
                string v = value ?? "";
                if (v.Trim().Length == 0 || v.Length > 31 || v.IndexOfAny(new[] { ':', '\\', '/', '?', '*', '[', ']' }) >= 0 || v.StartsWith("'") || v.EndsWith("'"))
                    throw A1.Fail("invalid sheet name '" + v + "'");
                var other = Parent.FindSheet(v);
                if (other != null && other != this) throw A1.Fail("the name '" + v + "' is already taken");
                name = v;
            }
        }

        // recorded objects
        public ListObjects ListObjects => new ListObjects(this);
        internal readonly List<ListObject> Tables = new List<ListObject>();
        internal readonly List<PivotTable> Pivots = new List<PivotTable>();
        internal readonly List<Shape> ShapeList = new List<Shape>();
        internal readonly List<Hyperlink> Links = new List<Hyperlink>();
        internal readonly List<Rect> Merged = new List<Rect>();
        internal int splitRow, splitColumn;
        internal bool frozen;
        public Shapes Shapes => new Shapes(this);
        public Hyperlinks Hyperlinks => new Hyperlinks(this);
        public object PivotTables(object Index = null) => Index == null ? (object)Pivots.ToList()
            : Index is string n ? Pivots.First(p => p.Name == n) : Pivots[Convert.ToInt32(Index) - 1];

        // cells
        internal static long Key(int r, int c) => ((long)r << 15) | (uint)c;
        internal static int KeyRow(long k) => (int)(k >> 15);
        internal static int KeyCol(long k) => (int)(k & 0x7FFF);

        internal Cell Get(int r, int c) => Store.TryGetValue(Key(r, c), out var cell) ? cell : null;
        internal Cell GetOrAdd(int r, int c)
        {
            long k = Key(r, c);
            if (!Store.TryGetValue(k, out var cell))
            {
                cell = new Cell();
                if (ColumnFormats.TryGetValue(c, out string f)) cell.NumberFormat = f;
                Store[k] = cell;
            }
            return cell;
        }
        internal string FormatAt(int r, int c) => Get(r, c)?.NumberFormat ?? (ColumnFormats.TryGetValue(c, out string f) ? f : null);

        /// <summary>Writes a value (not a formula) into a cell, as SetValue and Value2 do.</summary>
        internal void SetValue(int r, int c, object value)
        {
            value = Values.Normalize(value);
            var cell = value == null ? Get(r, c) : GetOrAdd(r, c);
            if (cell == null) return;
            cell.Value = value; cell.Formula = null; cell.SpillAnchor = -1;
            Application.Changed();
        }

        /// <summary>Typed entry: a formula when it starts with "=", else a parsed constant.</summary>
        internal void Enter(int r, int c, object value)
        {
            if (value is string s && s.StartsWith("=") && s.Length > 1)
            {
                var cell = GetOrAdd(r, c);
                cell.Formula = s; cell.Value = null; cell.SpillAnchor = -1;
                Application.Changed();
                Application.Compute(this, r, c);
            }
            else SetValue(r, c, value is string t ? Values.ParseEntry(t, FormatAt(r, c)) : value);
        }

        /// <summary>The bounding block of every cell holding something or formatted; A1 on an empty sheet.</summary>
        internal Rect Used
        {
            get
            {
                int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
                foreach (var kv in Store)
                {
                    if (kv.Value.IsDefault) continue;
                    int r = KeyRow(kv.Key), c = KeyCol(kv.Key);
                    if (r < r1) r1 = r; if (r > r2) r2 = r; if (c < c1) c1 = c; if (c > c2) c2 = c;
                }
                return r2 == 0 ? new Rect(1, 1, 1, 1) : new Rect(r1, c1, r2, c2);
            }
        }

        public Range UsedRange => new Range(this, Used);
        public Range Cells => new Range(this, new Rect(1, 1, Xl.MaxRows, Xl.MaxCols));
        public Range Columns => new Range(this, new Rect(1, 1, Xl.MaxRows, Xl.MaxCols), RangeKind.Columns);
        public Range Rows => new Range(this, new Rect(1, 1, Xl.MaxRows, Xl.MaxCols), RangeKind.Rows);

        /// <summary>Range("A1:F1"), Range("A1,C3"), Range(cell1, cell2).</summary>
        public Range Range(object Cell1, object Cell2 = null)
        {
            Range a = Cell1 is Range r1 ? r1 : new Range(this, A1.ParseAreas(Convert.ToString(Cell1)));
            if (Cell2 == null || Cell2 == Type.Missing) return new Range(this, a.Areas_);
            Range b = Cell2 is Range r2 ? r2 : new Range(this, A1.ParseAreas(Convert.ToString(Cell2)));
            Rect x = a.Areas_[0], y = b.Areas_[0];
            return new Range(this, new Rect(Math.Min(x.R1, y.R1), Math.Min(x.C1, y.C1), Math.Max(x.R2, y.R2), Math.Max(x.C2, y.C2)));
        }

        /// <summary>Columns("A:F") / Columns(3) / Rows(5) are calls, Columns without arguments a property.</summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            if ((binder.Name == "Columns" || binder.Name == "Rows") && args.Length == 1)
            {
                result = (binder.Name == "Columns" ? Columns : Rows)[args[0]];
                return true;
            }
            return false;
        }

        public void Activate()
        {
            Parent.active = this;
            if (Parent.selected != null && !Parent.selected.Contains(this)) Parent.selected = null;
            Application.activeBook = Parent;
        }

        public void Select(object Replace = null)
        {
            // Select(false) adds the sheet to the group and leaves the active sheet as it is
            if (Replace is bool b && !b && Parent.active != null)
            {
                if (Parent.selected == null) Parent.selected = new List<Worksheet> { Parent.active };
                if (!Parent.selected.Contains(this)) Parent.selected.Add(this);
                return;
            }
            Parent.selected = null;
            Parent.active = this;
            Application.activeBook = Parent;
        }

        public void Delete()
        {
            // No confirmation is shown here; Excel asks before deleting a sheet unless
            // DisplayAlerts is off.
            if (Parent.SheetList.Count == 1) throw A1.Fail("a workbook must keep at least one visible sheet");
            int i = Parent.SheetList.IndexOf(this);
            Parent.SheetList.Remove(this);
            if (Parent.active == this) Parent.active = Parent.SheetList[Math.Min(i, Parent.SheetList.Count - 1)];
            Parent.selected = null;
        }

        /// <summary>Copy() without arguments: a new workbook holding a copy of this sheet; else a copy Before/After a sheet.</summary>
        public void Copy(object Before = null, object After = null)
        {
            Workbook target;
            int index;
            if (Before is Worksheet b) { target = b.Parent; index = target.SheetList.IndexOf(b); }
            else if (After is Worksheet a) { target = a.Parent; index = target.SheetList.IndexOf(a) + 1; }
            else { target = Application.Workbooks.AddEmpty(null); index = 0; }
            string n = name;
            for (int k = 2; target.FindSheet(n) != null; k++) n = name + " (" + k + ")";
            var copy = target.AddSheet(n, index);
            // Only cells, column formats, merged areas, direction and panes are copied, while
            // tables, pivot tables, shapes and hyperlinks stay behind; Excel's Copy also takes the
            // sheet's shapes and hyperlinks.
            foreach (var kv in Store) copy.Store[kv.Key] = kv.Value.Clone();
            foreach (var kv in ColumnFormats) copy.ColumnFormats[kv.Key] = kv.Value;
            copy.Merged.AddRange(Merged);
            copy.DisplayRightToLeft = DisplayRightToLeft;
            copy.splitRow = splitRow; copy.splitColumn = splitColumn; copy.frozen = frozen;
            Application.activeBook = target;
        }

        public void ExportAsFixedFormat(object Type, object Filename = null, object Quality = null, object IncludeDocProperties = null,
                                        object IgnorePrintAreas = null, object From = null, object To = null, object OpenAfterPublish = null)
        {
            // Excel exports every selected sheet when the sheet is part of a group
            var sheets = Parent.SelectedSheets.Contains(this) ? Parent.SelectedSheets : new List<Worksheet> { this };
            // The file gets each sheet's text listing rather than the PDF or XPS output that Type
            // selects in Excel.
            File.WriteAllText(Convert.ToString(Filename), string.Concat(sheets.Select(s => Listing.Sheet(s, null))));
        }

        public void Calculate() => Application.CalculateSheet(this);

        /// <summary>Deletes whole rows (shift up) or whole columns (shift left).</summary>
        internal void DeleteRows(int r1, int r2)
        {
            int n = r2 - r1 + 1;
            Shift(k => KeyRow(k) >= r1 && KeyRow(k) <= r2, k => KeyRow(k) > r2 ? Key(KeyRow(k) - n, KeyCol(k)) : k);
            for (int i = Merged.Count - 1; i >= 0; i--)
            {
                var m = Merged[i];
                if (m.R2 < r1) continue;
                if (m.R1 > r2) Merged[i] = new Rect(m.R1 - n, m.C1, m.R2 - n, m.C2); else Merged.RemoveAt(i);
            }
        }

        internal void DeleteCols(int c1, int c2)
        {
            int n = c2 - c1 + 1;
            Shift(k => KeyCol(k) >= c1 && KeyCol(k) <= c2, k => KeyCol(k) > c2 ? Key(KeyRow(k), KeyCol(k) - n) : k);
            var formats = ColumnFormats.ToList();
            ColumnFormats.Clear();
            foreach (var kv in formats)
                if (kv.Key < c1) ColumnFormats[kv.Key] = kv.Value; else if (kv.Key > c2) ColumnFormats[kv.Key - n] = kv.Value;
            for (int i = Merged.Count - 1; i >= 0; i--)
            {
                var m = Merged[i];
                if (m.C2 < c1) continue;
                if (m.C1 > c2) Merged[i] = new Rect(m.R1, m.C1 - n, m.R2, m.C2 - n); else Merged.RemoveAt(i);
            }
        }

        /// <summary>Shift cells up within the block's columns (Delete(xlShiftUp) on a part of the sheet).</summary>
        internal void DeleteShiftUp(Rect a)
        {
            int n = a.Rows;
            Shift(k => a.Contains(KeyRow(k), KeyCol(k)),
                  k => KeyCol(k) >= a.C1 && KeyCol(k) <= a.C2 && KeyRow(k) > a.R2 ? Key(KeyRow(k) - n, KeyCol(k)) : k);
        }

        internal void DeleteShiftLeft(Rect a)
        {
            int n = a.Cols;
            Shift(k => a.Contains(KeyRow(k), KeyCol(k)),
                  k => KeyRow(k) >= a.R1 && KeyRow(k) <= a.R2 && KeyCol(k) > a.C2 ? Key(KeyRow(k), KeyCol(k) - n) : k);
        }

        void Shift(Func<long, bool> drop, Func<long, long> move)
        {
            var old = Store.ToList();
            Store.Clear();
            foreach (var kv in old)
                if (!drop(kv.Key)) { kv.Value.Spill = null; kv.Value.SpillAnchor = -1; Store[move(kv.Key)] = kv.Value; }
            Application.Changed();
        }

        public override string ToString() => name;
    }
}
