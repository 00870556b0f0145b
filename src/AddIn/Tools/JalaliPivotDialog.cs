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
        /// Lays out one label/field row per setting. Without pivot only the date column is asked
        /// for, as only DateCol is used then. The combos list the headers in order, so a combo
        /// index is the header index (the category combo has "none" first).
        /// </summary>
        public JalaliPivotDialog(JalaliPivotTool.Source src, bool pivot)
            : base(pivot ? "خلاصهٔ شمسی" : "ستون‌های شمسی",
                   pivot ? "جدول محوری بر اساس سال، فصل و ماه شمسی — ستون‌های شمسی کنار جدول اضافه می‌شوند" : "افزودن ستون‌های سال، فصل و ماه شمسی کنار جدول",
                   560, pivot ? 430 : 210)
        {
            this.src = src;
            cbDate.Items.AddRange(src.Headers); cbValue.Items.AddRange(src.Headers);
            cbCat.Items.Add("— ندارد —"); cbCat.Items.AddRange(src.Headers);
            cbAgg.Items.AddRange(new object[] { "جمع", "تعداد", "میانگین" });
            cbDate.SelectedIndex = Math.Max(0, GuessDateColumn()); cbValue.SelectedIndex = Math.Max(0, GuessValueColumn());
            cbCat.SelectedIndex = 0; cbAgg.SelectedIndex = 0;

            var st = Stack();
            foreach (var c in new[] { cbDate, cbValue, cbCat, cbAgg }) { c.Dock = DockStyle.None; c.Width = Px(260); Plain(c); }
            st.Controls.Add(Row("ستون تاریخ:", cbDate));
            if (pivot)
            {
                st.Controls.Add(Row("ستون مقدار:", cbValue));
                st.Controls.Add(Row("دسته‌بندی (ستون‌ها):", cbCat));
                st.Controls.Add(Row("نوع خلاصه:", cbAgg));
                // One panel holds the four radios, so they form one group.
                var g = new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
                foreach (var r in new[] { gYM, gYQ, gY, gM }) { r.Anchor = AnchorStyles.Right; g.Controls.Add(Plain(r)); }
                st.Controls.Add(Row("گروه‌بندی:", g));
                st.Controls.Add(Row(null, Plain(cChart)));
            }
            st.Controls.Add(Note("تاریخ‌ها به هر شکلی نوشته شده باشند (شمسی، میلادی، تاریخ اکسل) خوانده می‌شوند."));
            Body.Controls.Add(st);

            AddButton(pivot ? "ساخت خلاصه" : "افزودن ستون‌ها", true, (s, e) =>
            {
                if (cbDate.SelectedIndex < 0 || (pivot && cbValue.SelectedIndex < 0)) { Msg.Info("ستون تاریخ و ستون مقدار را انتخاب کنید."); return; }
                DialogResult = DialogResult.OK; Close();
            }, 130);
            AddButton("انصراف", false, (s, e) => { DialogResult = DialogResult.Cancel; Close(); }, 110);
        }
        /// <summary>
        /// Column indices are 0-based, and CategoryCol subtracts one, so the first category entry
        /// gives -1. Grouping is 0 for year-month, 1 for year-quarter, 2 for year and 3 for month.
        /// </summary>
        public JalaliPivotTool.Choice Choice { get { return new JalaliPivotTool.Choice{ DateCol=cbDate.SelectedIndex, ValueCol=cbValue.SelectedIndex, CategoryCol=cbCat.SelectedIndex-1, Grouping=gYQ.Checked?1:(gY.Checked?2:(gM.Checked?3:0)), Aggregate=cbAgg.SelectedIndex, Chart=cChart.Checked }; } }
        int GuessDateColumn()
        {
            var o=new SmartDateOptions{NumbersAreExcelDates=false}; int best=-1,bestScore=0;
            // Values is 1-based and sampling runs over rows 2 to 30 only. A date keyword in the
            // header adds 5, and the strict greater-than keeps the leftmost column on ties. If no
            // column scores, the result is -1.
            for (int c=1;c<=src.Cols;c++) { int score=0; for (int r=2;r<=Math.Min(src.Rows,30);r++) if (SmartDate.Parse(src.Values[r,c],false,o).Ok) score++; if (src.Headers[c-1].Contains("تاریخ")) score+=5; if(score>bestScore){bestScore=score;best=c-1;} }
            return best;
        }
        int GuessValueColumn()
        {
            string[] w={"مبلغ","جمع","مقدار","فروش","بدهکار","بستانکار","قیمت","ریال","تومان"};
            for (int c=0;c<src.Cols;c++) if (w.Any(x=>src.Headers[c].Contains(x))) return c;
            int best=-1,bestScore=0;
            // This fallback runs only when no header keyword matches. The column with the most
            // numbers above 100000 in the sample wins, or -1 if there are none.
            for (int c=1;c<=src.Cols;c++) { int score=0; for (int r=2;r<=Math.Min(src.Rows,30);r++) if (src.Values[r,c] is double v && v>100000) score++; if(score>bestScore){bestScore=score;best=c-1;} }
            return best;
        }
    }
}
