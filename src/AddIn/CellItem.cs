/*
 * Holds one worksheet cell's position, value and flags, and builds its A1-style address.
 */
namespace TaldaLor.AddIn
{
    internal sealed class CellItem
    {
        public int Row;
        public int Col;
        public object Value;     // عدد، متن، یا ExcelError
        public bool IsFormula;
        public bool HasDateFormat;
        public string Address => ColName(Col) + Row.ToString();

        public static string ColName(int c)
        {
            string s = "";
            while (c > 0)
            {
                // Column letters use base 26 without a zero digit: 28 gives r=1 ('B'), then c=1
                // gives 'A', so the result is "AB"; zero or less gives "".
                int r = (c - 1) % 26;
                s = (char)('A' + r) + s;
                c = (c - 1) / 26;
            }
            return s;
        }
    }
}
