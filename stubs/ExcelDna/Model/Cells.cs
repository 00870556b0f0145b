/*
 * Stand-in for Excel's cell storage and A1 addressing: what one cell holds (value, formula, number
 * format, font, fill, alignment), a rectangular block of cells, and the parsing and printing of
 * A1 references ("$A$1", "B2:C4", "A:F", "3:5", "'Sheet 2'!A1", "[Book1]Sheet1!$A$1").
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ExcelDna.Integration;

namespace ExcelStandIn
{
    /// <summary>One cell: Value is null, double, string, bool or ExcelError.</summary>
    public sealed class Cell
    {
        public object Value;
        public string Formula;          // "=..." or null for a constant
        public string NumberFormat;     // null = General
        public bool Bold, Italic;
        public int? FontColor, Fill;
        public double? FontSize;
        public int HAlign = Xl.General;
        public Rect? Spill;             // on a formula cell: the block its last array result filled
        public long SpillAnchor = -1;   // on a spilled cell: the key of the formula cell

        public bool HasContent => Value != null || Formula != null;
        public bool IsDefault => !HasContent && NumberFormat == null && !Bold && !Italic && FontColor == null
                                 && Fill == null && FontSize == null && HAlign == Xl.General;

        public Cell Clone()
        {
            var c = (Cell)MemberwiseClone();
            c.Spill = null; c.SpillAnchor = -1;
            return c;
        }
    }

    /// <summary>Excel constants the stand-in understands.</summary>
    public static class Xl
    {
        public const int MaxRows = 1048576, MaxCols = 16384;
        public const int General = 1, Left = -4131, Center = -4108, Right = -4152, CenterAcrossSelection = 7;
        public const int CalculationAutomatic = -4105, CalculationManual = -4135;
        public const int SheetVisible = -1;
    }

    /// <summary>A block of cells, 1-based and inclusive.</summary>
    public struct Rect
    {
        public int R1, C1, R2, C2;
        public Rect(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2); R2 = Math.Max(r1, r2); C1 = Math.Min(c1, c2); C2 = Math.Max(c1, c2);
        }
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public long Count => (long)Rows * Cols;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        public bool FullRows => C1 == 1 && C2 == Xl.MaxCols;
        public bool FullCols => R1 == 1 && R2 == Xl.MaxRows;

        public Rect? Intersect(Rect o)
        {
            int r1 = Math.Max(R1, o.R1), r2 = Math.Min(R2, o.R2), c1 = Math.Max(C1, o.C1), c2 = Math.Min(C2, o.C2);
            return r1 <= r2 && c1 <= c2 ? new Rect(r1, c1, r2, c2) : (Rect?)null;
        }

        public override string ToString() => A1.Address(this, false, false);
    }

    /// <summary>A1 references: column letters, addresses, parsing.</summary>
    public static class A1
    {
        public static string Col(int c)
        {
            var sb = new StringBuilder();
            for (; c > 0; c = (c - 1) / 26) sb.Insert(0, (char)('A' + (c - 1) % 26));
            return sb.ToString();
        }

        public static int ColNumber(string letters)
        {
            int n = 0;
            foreach (char ch in letters.ToUpperInvariant()) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        public static string Cell(int r, int c, bool rowAbs = false, bool colAbs = false)
            => (colAbs ? "$" : "") + Col(c) + (rowAbs ? "$" : "") + r;

        public static string Address(Rect a, bool rowAbs, bool colAbs)
        {
            string rd = rowAbs ? "$" : "", cd = colAbs ? "$" : "";
            if (a.FullCols) return cd + Col(a.C1) + ":" + cd + Col(a.C2);
            if (a.FullRows) return rd + a.R1 + ":" + rd + a.R2;
            string s = Cell(a.R1, a.C1, rowAbs, colAbs);
            return a.Count == 1 ? s : s + ":" + Cell(a.R2, a.C2, rowAbs, colAbs);
        }

        /// <summary>A sheet name as a formula prefix, quoted when it holds anything but letters, digits, _ and .</summary>
        public static string SheetPrefix(string book, string sheet)
        {
            string name = (book != null ? "[" + book + "]" : "") + sheet;
            bool plain = true;
            foreach (char ch in sheet) if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '.') plain = false;
            if (sheet.Length > 0 && char.IsDigit(sheet[0])) plain = false;
            return (plain ? name : "'" + name.Replace("'", "''") + "'") + "!";
        }

        /// <summary>Splits "Sheet!A1:B2" into its sheet part (unquoted, without the book) and its address part.</summary>
        public static void SplitSheet(string text, out string book, out string sheet, out string address)
        {
            text = text.Trim();
            book = null; sheet = null; address = text;
            int bang = text.LastIndexOf('!');
            if (bang < 0) return;
            string s = text.Substring(0, bang);
            address = text.Substring(bang + 1);
            if (s.StartsWith("'") && s.EndsWith("'") && s.Length >= 2) s = s.Substring(1, s.Length - 2).Replace("''", "'");
            int close = s.IndexOf(']');
            if (s.StartsWith("[") && close > 0) { book = s.Substring(1, close - 1); s = s.Substring(close + 1); }
            else if (close > 0 && s.IndexOf('[') >= 0) { int open = s.IndexOf('['); book = s.Substring(open + 1, close - open - 1); s = s.Substring(close + 1); }
            sheet = s;
        }

        /// <summary>One area "A1", "$A$1:$B$3", "A:F", "C", "3:5"; false when it is not a reference.</summary>
        public static bool TryParseArea(string text, out Rect rect)
        {
            rect = default;
            string t = text.Trim().Replace("$", "").ToUpperInvariant();
            if (t.Length == 0) return false;
            string[] parts = t.Split(':');
            if (parts.Length > 2) return false;
            if (!TryPart(parts[0], out int r1, out int c1)) return false;
            int r2 = r1, c2 = c1;
            if (parts.Length == 2 && !TryPart(parts[1], out r2, out c2)) return false;
            // a whole column ("A:F") has no row, a whole row ("3:5") has no column
            if ((r1 == 0) != (r2 == 0) || (c1 == 0) != (c2 == 0)) return false;
            if (r1 == 0) { r1 = 1; r2 = Xl.MaxRows; }
            if (c1 == 0) { c1 = 1; c2 = Xl.MaxCols; }
            rect = new Rect(r1, c1, r2, c2);
            return true;
        }

        static bool TryPart(string p, out int r, out int c)
        {
            r = c = 0;
            int i = 0;
            while (i < p.Length && p[i] >= 'A' && p[i] <= 'Z') i++;
            string letters = p.Substring(0, i), digits = p.Substring(i);
            if (letters.Length > 3 || (letters.Length == 0 && digits.Length == 0)) return false;
            foreach (char ch in digits) if (ch < '0' || ch > '9') return false;
            if (letters.Length > 0) { c = ColNumber(letters); if (c > Xl.MaxCols) return false; }
            if (digits.Length > 0) { if (!int.TryParse(digits, out r) || r < 1 || r > Xl.MaxRows) return false; }
            return true;
        }

        /// <summary>Areas separated by commas, all on one sheet; throws on anything else.</summary>
        public static List<Rect> ParseAreas(string text)
        {
            var list = new List<Rect>();
            foreach (string part in text.Split(','))
            {
                if (!TryParseArea(part, out Rect r)) throw Fail("'" + text + "' is not a reference");
                list.Add(r);
            }
            return list;
        }

        public static COMException Fail(string message) => new COMException(message, unchecked((int)0x800A03EC));
    }

    /// <summary>Values as Excel keeps them, and as Value2 hands them out.</summary>
    public static class Values
    {
        /// <summary>What a cell stores for a value written through Value2 or SetValue.</summary>
        public static object Normalize(object v)
        {
            switch (v)
            {
                case null: return null;
                case ExcelEmpty _: return null;
                case ExcelMissing _: return null;
                case double d: return d;
                case string s: return s.Length == 0 ? null : s;
                case bool b: return b;
                case ExcelError e: return e;
                case DateTime dt: return dt.ToOADate();
                case decimal m: return (double)m;
                case int _: case long _: case short _: case byte _: case float _: case uint _: case ulong _: case ushort _: case sbyte _:
                    return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Text typed or assigned through Value/Formula: "=.." a formula, a number, an error (#N/A), else text (NumberFormat "@" keeps text).</summary>
        public static object ParseEntry(string s, string numberFormat)
        {
            if (numberFormat == "@") return s;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && s.Trim().Length > 0) return d;
            if (string.Equals(s, "TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(s, "FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            foreach (ExcelError e in Enum.GetValues(typeof(ExcelError))) if (s == ErrorText(e)) return e;
            return s;
        }

        /// <summary>An error as the COM Value2 gives it: an Int32 (e.g. #DIV/0! = -2146826281).</summary>
        public static object ToValue2(object v) => v is ExcelError e ? unchecked((int)0x800A0000) + 2000 + (int)e : v;

        public static string ErrorText(ExcelError e)
        {
            switch (e)
            {
                case ExcelError.ExcelErrorNull: return "#NULL!";
                case ExcelError.ExcelErrorDiv0: return "#DIV/0!";
                case ExcelError.ExcelErrorValue: return "#VALUE!";
                case ExcelError.ExcelErrorRef: return "#REF!";
                case ExcelError.ExcelErrorName: return "#NAME?";
                case ExcelError.ExcelErrorNum: return "#NUM!";
                default: return "#N/A";
            }
        }

        public static string Text(object v)
        {
            switch (v)
            {
                case null: return "";
                case double d: return d.ToString("G15", CultureInfo.InvariantCulture);
                case bool b: return b ? "TRUE" : "FALSE";
                case ExcelError e: return ErrorText(e);
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }
    }
}
