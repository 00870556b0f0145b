/*
 * Stand-in for what Excel would draw or print: a plain text listing of a sheet — one line per
 * non-empty cell (address, value, formula, number format, fill, bold...), then what is recorded on
 * the sheet (tables, pivot tables, charts, hyperlinks, merged areas, frozen panes). The host's
 * `show` prints it; SaveAs and ExportAsFixedFormat write it to their file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ExcelStandIn
{
    /// <summary>
    /// Builds a plain-text dump of a workbook or of one sheet. It starts with a heading that holds
    /// the book and sheet names. Next comes one line per stored cell with content, in key order,
    /// optionally limited to a Range's areas. Then it lists tables, pivot tables, charts,
    /// hyperlinks, merged areas and any split or frozen panes. Colours stored as BGR integers print
    /// as #RRGGBB.
    /// </summary>
    public static class Listing
    {
        public static string Book(Workbook wb) => string.Concat(wb.SheetList.Select(s => Sheet(s, null)));

        static string Color(int bgr) => "#" + (bgr & 0xFF).ToString("X2") + ((bgr >> 8) & 0xFF).ToString("X2") + ((bgr >> 16) & 0xFF).ToString("X2");

        static string Align(int a) => a == Xl.Left ? "left" : a == Xl.Center ? "center" : a == Xl.Right ? "right" : a == Xl.CenterAcrossSelection ? "center-across" : "align " + a;

        /// <summary>The listing of a sheet, or of the part inside <paramref name="only"/>.</summary>
        public static string Sheet(Worksheet ws, Range only)
        {
            var sb = new StringBuilder();
            sb.Append("[").Append(ws.Parent.Name).Append("]").Append(ws.Name);
            if (ws.DisplayRightToLeft) sb.Append(" (right-to-left)");
            if (!Equals(ws.Visible, Xl.SheetVisible) && !Equals(ws.Visible, true)) sb.Append(" (hidden)");
            sb.Append('\n');
            foreach (var kv in ws.Store.OrderBy(k => k.Key))
            {
                int r = Worksheet.KeyRow(kv.Key), c = Worksheet.KeyCol(kv.Key);
                var cell = kv.Value;
                if (!cell.HasContent) continue;   // one line per non-empty cell
                if (only != null && !only.Areas_.Any(a => a.Contains(r, c))) continue;
                var parts = new List<string> { A1.Cell(r, c), cell.Value == null ? "-" : Values.Text(cell.Value) };
                if (cell.Formula != null) parts.Add(cell.Formula);
                if (cell.NumberFormat != null) parts.Add("[" + cell.NumberFormat + "]");
                if (cell.Fill != null) parts.Add("fill " + Color(cell.Fill.Value));
                if (cell.Bold) parts.Add("bold");
                if (cell.Italic) parts.Add("italic");
                if (cell.FontColor != null) parts.Add("font " + Color(cell.FontColor.Value));
                if (cell.FontSize != null) parts.Add("size " + cell.FontSize.Value);
                if (cell.HAlign != Xl.General) parts.Add(Align(cell.HAlign));
                sb.Append("  ").Append(string.Join("  ", parts)).Append('\n');
            }
            foreach (var t in ws.Tables)
            {
                sb.Append("  table ").Append(t.Name).Append(' ').Append(A1.Address(t.Rect, false, false)).Append(' ').Append(t.TableStyle);
                if (t.ShowTotals)
                {
                    var totals = t.ListColumns.Cast<ListColumn>().Where(lc => lc.TotalName != null).Select(lc => lc.Name + "=" + lc.TotalName);
                    sb.Append(" totals(").Append(string.Join(", ", totals)).Append(')');
                }
                sb.Append('\n');
            }
            foreach (var p in ws.Pivots) sb.Append("  ").Append(p.Describe()).Append('\n');
            foreach (var s in ws.ShapeList)
                sb.Append("  chart ").Append(s.Name).Append(" type ").Append(s.Chart.ChartType).Append(" source ").Append(s.Chart.Source ?? "-")
                  .Append(" at ").Append(s.Left).Append(',').Append(s.Top).Append(' ').Append(s.Width).Append('x').Append(s.Height).Append('\n');
            foreach (var h in ws.Links)
                sb.Append("  hyperlink ").Append(A1.Cell(h.Row, h.Column)).Append(" -> ").Append(h.Address)
                  .Append(h.SubAddress != null ? "#" + h.SubAddress : "").Append(h.ScreenTip != null ? " tip \"" + h.ScreenTip + "\"" : "").Append('\n');
            foreach (var m in ws.Merged) sb.Append("  merged ").Append(A1.Address(m, false, false)).Append('\n');
            if (ws.splitRow > 0 || ws.splitColumn > 0 || ws.frozen)
                sb.Append("  panes ").Append(ws.frozen ? "frozen" : "split").Append(" at row ").Append(ws.splitRow).Append(", column ").Append(ws.splitColumn).Append('\n');
            return sb.ToString();
        }
    }
}
