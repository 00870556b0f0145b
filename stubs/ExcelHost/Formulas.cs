/*
 * Stand-in for Excel's calculation of add-in worksheet functions: a formula that is one call of a
 * registered [ExcelFunction] (arguments: numbers, "text", TRUE/FALSE, #errors, cell references,
 * ranges, {..;..} array constants, nested calls of registered functions, or left empty) is
 * computed by calling the method with Excel-DNA's marshalling — a range comes as a 0-based
 * object[,], an empty cell as ExcelEmpty, an omitted argument as ExcelMissing, an error as
 * ExcelError; an exception in the function gives #VALUE!. Any other formula is not computed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using ExcelDna.Integration;
using ExcelStandIn;

namespace ExcelHost
{
    internal sealed class FormulaEngine : IFormulaEngine
    {
        public readonly Dictionary<string, MethodInfo> Functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

        sealed class NotComputed : Exception { }

        public bool TryEvaluate(Worksheet sheet, int row, int col, string formula, out object result)
        {
            result = null;
            var p = new Parser(this, sheet, formula.Substring(1));
            try
            {
                p.SkipSpace();
                if (!p.AtCall()) return false;
                result = p.Call();
                p.SkipSpace();
                if (!p.End) return false;
                return true;
            }
            catch (NotComputed) { return false; }
        }

        /// <summary>Calls a registered function as Excel-DNA would.</summary>
        internal object Invoke(MethodInfo m, List<object> args)
        {
            var ps = m.GetParameters();
            if (args.Count > ps.Length) return ExcelError.ExcelErrorValue;
            var call = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                object a = i < args.Count ? args[i] : ExcelMissing.Value;
                call[i] = Marshal(a, ps[i].ParameterType);
                if (call[i] is ExcelError e && ps[i].ParameterType != typeof(object)) return e;
            }
            try { return m.Invoke(null, call); }
            catch (TargetInvocationException) { return ExcelError.ExcelErrorValue; }
            catch (ArgumentException) { return ExcelError.ExcelErrorValue; }
        }

        static object Marshal(object a, Type t)
        {
            if (t == typeof(object)) return a;
            if (a is object[,] arr) a = arr.Length > 0 ? arr[0, 0] : ExcelEmpty.Value;
            if (a is ExcelMissing || a is ExcelEmpty)
                return t == typeof(string) ? "" : t.IsValueType ? Activator.CreateInstance(t) : null;
            if (a is ExcelError) return a;
            try
            {
                if (t == typeof(string)) return a is double d ? d.ToString("R", CultureInfo.InvariantCulture) : a is bool b ? (b ? "TRUE" : "FALSE") : Convert.ToString(a, CultureInfo.InvariantCulture);
                if (t == typeof(DateTime)) return a is double dd ? DateTime.FromOADate(dd) : DateTime.Parse(Convert.ToString(a), CultureInfo.InvariantCulture);
                if (t == typeof(object[,])) return new object[,] { { a } };
                return Convert.ChangeType(a, t, CultureInfo.InvariantCulture);
            }
            catch (Exception) { return ExcelError.ExcelErrorValue; }
        }

        /// <summary>Reads one registered call and its arguments; throws NotComputed for anything else.</summary>
        sealed class Parser
        {
            readonly FormulaEngine engine;
            readonly Worksheet sheet;
            readonly string s;
            int i;
            public Parser(FormulaEngine e, Worksheet ws, string text) { engine = e; sheet = ws; s = text; }

            public bool End => i >= s.Length;
            char Peek => i < s.Length ? s[i] : '\0';
            public void SkipSpace() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
            static bool NameChar(char ch) => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.';

            int NameEnd(int from) { int k = from; while (k < s.Length && NameChar(s[k])) k++; return k; }

            public bool AtCall()
            {
                int k = NameEnd(i);
                return k > i && k < s.Length && s[k] == '(' && engine.Functions.ContainsKey(s.Substring(i, k - i));
            }

            public object Call()
            {
                int k = NameEnd(i);
                var m = engine.Functions[s.Substring(i, k - i)];
                i = k + 1;
                var args = new List<object>();
                SkipSpace();
                if (Peek == ')') { i++; return engine.Invoke(m, args); }
                while (true)
                {
                    SkipSpace();
                    args.Add(Peek == ',' || Peek == ')' ? ExcelMissing.Value : Arg());
                    SkipSpace();
                    if (Peek == ',') { i++; continue; }
                    if (Peek == ')') { i++; break; }
                    throw new NotComputed();
                }
                return engine.Invoke(m, args);
            }

            object Arg()
            {
                char ch = Peek;
                if (ch == '"') return Text();
                if (ch == '{') return ArrayConstant();
                if (ch == '#') return Error();
                if (char.IsDigit(ch) || ch == '.' || ch == '-' || ch == '+') return Number();
                if (AtCall()) return Call();
                return Reference();
            }

            string Text()
            {
                var sb = new StringBuilder();
                i++;
                while (true)
                {
                    if (End) throw new NotComputed();
                    if (s[i] == '"')
                    {
                        if (i + 1 < s.Length && s[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                        i++; return sb.ToString();
                    }
                    sb.Append(s[i++]);
                }
            }

            object Number()
            {
                int start = i;
                if (Peek == '-' || Peek == '+') i++;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == 'E' || s[i] == 'e' ||
                                        ((s[i] == '-' || s[i] == '+') && (s[i - 1] == 'E' || s[i - 1] == 'e')))) i++;
                if (i < s.Length && s[i] == '%') { i++; return Parse(s.Substring(start, i - start - 1)) / 100; }
                return Parse(s.Substring(start, i - start));
            }

            static double Parse(string t) => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : throw new NotComputed();

            object Error()
            {
                foreach (ExcelError e in Enum.GetValues(typeof(ExcelError)))
                {
                    string t = Values.ErrorText(e);
                    if (string.Compare(s, i, t, 0, t.Length, StringComparison.OrdinalIgnoreCase) == 0) { i += t.Length; return e; }
                }
                throw new NotComputed();
            }

            object Constant()
            {
                SkipSpace();
                char ch = Peek;
                if (ch == '"') return Text();
                if (ch == '#') return Error();
                if (char.IsDigit(ch) || ch == '.' || ch == '-' || ch == '+') return Number();
                int k = NameEnd(i);
                string w = s.Substring(i, k - i).ToUpperInvariant();
                if (w == "TRUE" || w == "FALSE") { i = k; return w == "TRUE"; }
                throw new NotComputed();
            }

            object ArrayConstant()
            {
                i++;
                var rows = new List<List<object>> { new List<object>() };
                while (true)
                {
                    rows[rows.Count - 1].Add(Constant());
                    SkipSpace();
                    char ch = Peek;
                    i++;
                    if (ch == ',') continue;
                    if (ch == ';') { rows.Add(new List<object>()); continue; }
                    if (ch == '}') break;
                    throw new NotComputed();
                }
                int cols = rows[0].Count;
                if (rows.Exists(r => r.Count != cols)) throw new NotComputed();
                var arr = new object[rows.Count, cols];
                for (int r = 0; r < rows.Count; r++) for (int c = 0; c < cols; c++) arr[r, c] = rows[r][c];
                return arr.Length == 1 ? arr[0, 0] : arr;
            }

            /// <summary>TRUE/FALSE, or A1 / $A$1:B3 / Sheet2!A1 / 'My sheet'!A1:B2: one cell gives its value, a block a 0-based object[,].</summary>
            object Reference()
            {
                int start = i;
                if (Peek == '\'')
                {
                    i++;
                    while (!End && !(s[i] == '\'' && (i + 1 >= s.Length || s[i + 1] != '\''))) i += s[i] == '\'' ? 2 : 1;
                    i++;
                    if (Peek != '!') throw new NotComputed();
                    i++;
                }
                while (i < s.Length && (NameChar(s[i]) || s[i] == '$' || s[i] == ':' || s[i] == '!' || s[i] == '[' || s[i] == ']')) i++;
                string text = s.Substring(start, i - start);
                string upper = text.ToUpperInvariant();
                if (upper == "TRUE" || upper == "FALSE") return upper == "TRUE";
                if (text.Length == 0) throw new NotComputed();
                A1.SplitSheet(text, out string book, out string sheetName, out string address);
                Worksheet ws = sheet;
                // A reference into another workbook leaves the formula not computed here, while
                // Excel reads it from that workbook when it is open.
                if (book != null) throw new NotComputed();
                if (sheetName != null) ws = Sheet(sheet.Parent, sheetName);
                if (ws == null) return ExcelError.ExcelErrorRef;
                if (!A1.TryParseArea(address, out Rect r)) throw new NotComputed();
                // Blocks of more than 5,000,000 cells are cut to the rows down to the bottom of
                // the used range. For example, A:E (1,048,576 × 5 = 5,242,880 cells) is cut, but
                // A:A (1,048,576 cells) is passed whole. Excel hands the function the full block.
                if (r.Count > 5_000_000) r = r.Intersect(new Rect(1, 1, Math.Max(1, UsedBottom(ws)), Xl.MaxCols)) ?? new Rect(1, 1, 1, 1);
                if (r.Count == 1) return CellValue(ws, r.R1, r.C1);
                var arr = new object[r.Rows, r.Cols];
                for (int rr = 0; rr < r.Rows; rr++)
                    for (int cc = 0; cc < r.Cols; cc++)
                        arr[rr, cc] = CellValue(ws, r.R1 + rr, r.C1 + cc);
                return arr;
            }

            static Worksheet Sheet(Workbook wb, string name)
            {
                try { return wb.Worksheets[name]; } catch (Exception) { return null; }
            }

            static int UsedBottom(Worksheet ws) { var u = ws.UsedRange; return u.Row + u.Rows.Count - 1; }

            static object CellValue(Worksheet ws, int r, int c)
            {
                object v = ws.Range(A1.Cell(r, c)).Value2;
                if (v == null) return ExcelEmpty.Value;
                if (v is int code) return (ExcelError)(code - unchecked((int)0x800A0000) - 2000);
                return v;
            }
        }
    }
}
