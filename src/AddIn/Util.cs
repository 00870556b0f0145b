/*
 * Converts raw worksheet arguments into plain values and runs worksheet functions over them one
 * cell at a time. Val maps missing arguments, empty cells and zero-length strings to null, and Int
 * and Str build on it. Map applies a one-argument function to a single value or to every element
 * of a 2D array. Lift first sizes the result from its range arguments, then calls Cell at each
 * position. Both paths return an Excel error unchanged, give "" for a blank input, turn a null
 * result into #N/A and turn an exception into #VALUE!.
 */
using System;
using System.Globalization;
using ExcelDna.Integration;
using TaldaLor.Core;

namespace TaldaLor.AddIn
{
    internal static class Util
    {
        public const string CatClassic = "TaldaLor - تاریخ (کلاسیک)";
        public const string CatJalali  = "TaldaLor - تاریخ شمسی";
        public const string CatWords   = "TaldaLor - عدد به حروف";
        public const string CatIds     = "TaldaLor - کد ملی، کارت، شبا";

        /// <summary>
        /// Normalizes a COM argument: ExcelMissing / ExcelEmpty / "" are all
        /// treated as "cell not filled yet" and mapped to null.
        /// </summary>
        public static object Val(object o)
        {
            if (o is ExcelMissing || o is ExcelEmpty) return null;
            if (o is string s && s.Length == 0) return null;
            return o;
        }

        public static int Int(object o, int defaultValue = 0)
        {
            o = Val(o);
            switch (o)
            {
                case null: return defaultValue;
                // Rounds half to even, so 2.5 gives 2 and 3.5 gives 4.
                case double d: return (int)Math.Round(d, MidpointRounding.ToEven);
                case bool b: return b ? 1 : 0;
                // Text goes through DateInput.Clean and is then parsed with the current culture.
                case string s when double.TryParse(DateInput.Clean(s), out var p): return (int)Math.Round(p, MidpointRounding.ToEven);
            }
            // Other values, such as an ExcelError, throw, and Safe, Cell and One report that as
            // #VALUE!.
            throw new ArgumentException("not a number");
        }

        /// <summary>
        /// Formats with the invariant culture, so a double always uses "." as its decimal
        /// separator.
        /// </summary>
        public static string Str(object o) { o = Val(o); return o is null ? null : Convert.ToString(o, CultureInfo.InvariantCulture); }

        public static object Safe(Func<object> f) { try { return f() ?? ExcelError.ExcelErrorNA; } catch { return ExcelError.ExcelErrorValue; } }

        // Result for an empty input, both for a single cell and inside a returned
        // array. Excel displays "" as an empty cell; error values continue to propagate.
        private static readonly object BlankResult = "";

        public static object Map(object input, Func<object, object> f)
        {
            if (input is object[,] a)
            {
                var m = a.GetLength(0); var n = a.GetLength(1);
                var res = new object[m, n];
                for (var i = 0; i < m; i++) for (var j = 0; j < n; j++) res[i, j] = One(a[i, j], f);
                return res;
            }
            return One(input, f);
        }

        public static object Lift(Func<object[], object> f, bool blankIfFirstEmpty, params object[] args)
        {
            var rows = 1; var cols = 1;
            // The result takes the largest row count and the largest column count of all ranges,
            // so a 3x1 range with a 1x4 range gives a 3x4 result.
            foreach (var a in args) if (a is object[,] m) { rows = Math.Max(rows, m.GetLength(0)); cols = Math.Max(cols, m.GetLength(1)); }
            if (!Array.Exists(args, a => a is object[,])) return Cell(f, blankIfFirstEmpty, args);        // no ranges at all
            var res = new object[rows, cols];
            var buf = new object[args.Length];
            for (var i = 0; i < rows; i++)
            for (var j = 0; j < cols; j++)
            {
                object er = null;                                          // #N/A when a range has no element at this position
                for (var k = 0; k < args.Length && er == null; k++)   // gathers the current element
                {
                    if (args[k] is object[,] m)
                    {
                        var mr = m.GetLength(0); var mc = m.GetLength(1);
                        // A range with one row or one column repeats across the other axis. A 2x2
                        // range inside a 3x3 result gives #N/A in row 2 and column 2.
                        var ri = mr == 1 ? 0 : i; var ci = mc == 1 ? 0 : j;
                        if (ri >= mr || ci >= mc) er = ExcelError.ExcelErrorNA;
                        else buf[k] = m[ri, ci];
                    }
                    else buf[k] = args[k];
                }
                // buf is reused for every position, so each call gets its own copy.
                res[i, j] = er ?? Cell(f, blankIfFirstEmpty, (object[])buf.Clone());
            }
            return res;
        }

        private static object Cell(Func<object[], object> f, bool blankIfFirstEmpty, object[] v)
        {
            // The first error among the arguments wins, even over a blank first argument.
            foreach (var x in v) if (x is ExcelError) return x;   // error passes through unchanged
            var vals = new object[v.Length];
            for (var k = 0; k < v.Length; k++) vals[k] = Val(v[k]);
            // Only a blank first argument gives "". Blank later arguments reach f as null.
            if (blankIfFirstEmpty && vals.Length > 0 && vals[0] is null) return BlankResult;   // first argument empty -> blank (Excel shows "")
            try { return f(vals) ?? ExcelError.ExcelErrorNA; } catch { return ExcelError.ExcelErrorValue; }
        }

        private static object One(object v, Func<object, object> f)
        {
            if (v is ExcelError) return v;      // propagate Excel errors
            var u = Val(v);
            if (u is null) return BlankResult;  // empty cell (single or inside a range) -> blank
            try { return f(u) ?? ExcelError.ExcelErrorNA; }
            catch { return ExcelError.ExcelErrorValue; }
        }
    }
}
