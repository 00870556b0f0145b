/*
 * Builds the options for a Persian-calendar summary from a source range. The header and data cells
 * feed guesses for the date and amount columns. The Choice property packs the picked columns,
 * grouping, aggregation and chart flag into one value.
 */
using System; using System.Linq;
using System.Windows.Forms; using TaldaLor.AddIn.UI; using TaldaLor.Core;
namespace TaldaLor.AddIn.Tools
{
    sealed class JalaliPivotDialog : StDialog
    {
        readonly ComboBox cbDate = new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
        readonly ComboBox cbValue = new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
        readonly ComboBox cbCat = new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
        readonly ComboBox cbAgg = new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
        readonly RadioButton gYM = new RadioButton{Text="سال-ماه شمسی",AutoSize=true,Checked=true};
        readonly RadioButton gYQ = new RadioButton{Text="سال-فصل شمسی",AutoSize=true};
        readonly RadioButton gY = new RadioButton{Text="سال شمسی",AutoSize=true};
        readonly RadioButton gM = new RadioButton{Text="ماه شمسی (مجموع همه سال‌ها)",AutoSize=true};
        readonly CheckBox cChart = new CheckBox{Text="نمودار هم بساز",AutoSize=true};
        readonly JalaliPivotTool.Source src;
        /// <summary>
        /// Column indices are 0-based, and CategoryCol subtracts one, so the first category entry
        /// gives -1. Grouping is 0 for year-month, 1 for year-quarter, 2 for year and 3 for month.
        /// </summary>
        public JalaliPivotTool.Choice Choice { get { return new JalaliPivotTool.Choice{ DateCol=cbDate.SelectedIndex, ValueCol=cbValue.SelectedIndex, CategoryCol=cbCat.SelectedIndex-1, Grouping=gYQ.Checked?1:(gY.Checked?2:(gM.Checked?3:0)), Aggregate=cbAgg.SelectedIndex, Chart=cChart.Checked }; } }
        int GuessDateColumn()
        {
            var o=new SmartDateOptions{NumbersAreExcelDates=false}; int best=-1,bestC=0;
            // Values is 1-based and sampling runs over rows 2 to 30 only. A date keyword in the
            // header adds 5, and the strict greater-than keeps the leftmost column on ties. If no
            // column scores, the result is -1.
            for (int c=1;c<=src.Cols;c++) { int ok=0; for (int r=2;r<=Math.Min(src.Rows,30);r++) if (SmartDate.Parse(src.Values[r,c],false,o).Ok) ok++; if (src.Headers[c-1].Contains("تاریخ")) ok+=5; if(ok>bestC){bestC=ok;best=c-1;} }
            return best;
        }
        int GuessValueColumn()
        {
            string[] w={"مبلغ","جمع","مقدار","فروش","بدهکار","بستانکار","قیمت","ریال","تومان"};
            for (int c=0;c<src.Cols;c++) if (w.Any(x=>src.Headers[c].Contains(x))) return c;
            int best=-1,bestC=0;
            // This fallback runs only when no header keyword matches. The column with the most
            // numbers above 100000 in the sample wins, or -1 if there are none.
            for (int c=1;c<=src.Cols;c++) { int n2=0; for (int r=2;r<=Math.Min(src.Rows,30);r++) if (src.Values[r,c] is double v && v>100000) n2++; if(n2>bestC){bestC=n2;best=c-1;} }
            return best;
        }
    }
}
