/*
 * Builds the modal dialog where the user picks, for each of two tables, the header columns holding
 * the amount, date and description, along with the sign rule, amount tolerance, date window and
 * row colouring. Each side's combo boxes are filled from the table's headers and preselected by
 * keyword matching on header text. The amount column also has a fallback that looks for a numeric
 * cell. After an OK close, the caller reads Mapping, which turns the combo positions back into
 * zero-based column indexes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;

namespace TaldaLor.AddIn.Tools
{
    internal sealed class ReconcileDialog : StDialog
    {
        /// <summary>
        /// Column choices as zero-based header indexes; -1 in a date or text field means the user
        /// picked the leading "none" entry.
        /// </summary>
        internal sealed class Map
        {
            public int AmountA, DateA = -1, TextA = -1;
            public int AmountB, DateB = -1, TextB = -1;
            public RecOptions Options;
            public bool Colour;
        }

        private readonly ReconcileTool.Table a, b;
        private readonly ComboBox amtA, dateA, txtA, amtB, dateB, txtB;
        private readonly RadioButton sSame, sOpp, sAbs;
        private readonly CheckBox cDate, cColour;
        private readonly NumericUpDown nDays;
        private readonly TextBox tTol;

        public ReconcileDialog(ReconcileTool.Table a, ReconcileTool.Table b)
            : base("مغایرت\u200Cگیری",
                  "تطبیق دو فهرست بر اساس مبلغ (و در صورت نیاز تاریخ) — موارد ناجور در یک شیت جدید گزارش می\u200Cشوند",
                  700, 470)
        {
            this.a = a; this.b = b;

            var sides = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = Px(170),
                ColumnCount = 2,
                RightToLeft = RightToLeft.Yes
            };
            sides.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            sides.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // Side assigns the readonly combo fields through out parameters, which C# allows only
            // inside the constructor, so both sides must be built here.
            sides.Controls.Add(Side(a, out amtA, out dateA, out txtA), 0, 0);
            sides.Controls.Add(Side(b, out amtB, out dateB, out txtB), 1, 0);

            var op = Group("قواعد تطبیق");
            var o = Stack();
            o.Controls.Add(Row("علامت مبالغ:",
                sSame = Radio("یکسان", true),
                sOpp = Radio("معکوس (واریز ↔ برداشت)", false),
                sAbs = Radio("بدون توجه به علامت", false)));
            tTol = Box("0", 90);
            o.Controls.Add(Row("اختلاف مجاز مبلغ ±", tTol));
            nDays = Number(3, 0, 365, 60);
            o.Controls.Add(Row(null, cDate = Check("تاریخ هم بررسی شود؛ حداکثر اختلاف (روز):", true), nDays));
            o.Controls.Add(cColour = Check(
                "ردیف\u200Cها در جدول\u200Cهای اصلی رنگ شوند (سبز = تطبیق، قرمز = مغایرت)", true));
            op.Controls.Add(o);

            Body.Controls.Add(op);
            Body.Controls.Add(sides);

            AddButton("مغایرت\u200Cگیری", true, (s, e) => { DialogResult = DialogResult.OK; Close(); }, 130);
            AddButton("انصراف", false, (s, e) => { DialogResult = DialogResult.Cancel; Close(); }, 110);
        }

        private Control Side(ReconcileTool.Table t, out ComboBox amount, out ComboBox date, out ComboBox text)
        {
            var box = Group(t.Title + "  —  " + t.SheetName + "  (" + (t.Rows - 1).ToString("N0") + " ردیف)");
            var st = Stack();
            amount = Combo(210);
            date = Combo(210);
            text = Combo(210);
            // Only date and text get a leading "none" entry, so their item index is one more than
            // the header index; amount always has a real column selected.
            date.Items.Add("— ندارد —");
            text.Items.Add("— ندارد —");
            foreach (var h in t.Headers)
            {
                amount.Items.Add(h);
                date.Items.Add(h);
                text.Items.Add(h);
            }
            // حدس ستون‌ها از روی عنوان
            amount.SelectedIndex = Guess(t, new[] { "مبلغ", "بدهکار", "بستانکار", "واریز", "برداشت", "مقدار", "ریال" }, true);
            // Guess returns -1 when no header matches, so adding 1 lands on "none"; a match at
            // header index 3 selects item 4.
            date.SelectedIndex = Guess(t, new[] { "تاریخ" }, false) + 1;
            text.SelectedIndex = Guess(t, new[] { "شرح", "توضیح", "بابت", "شماره" }, false) + 1;
            st.Controls.Add(Row("مبلغ:", amount));
            st.Controls.Add(Row("تاریخ:", date));
            st.Controls.Add(Row("شرح:", text));
            box.Controls.Add(st);
            return box;
        }

        /// <summary>
        /// Returns the index of the first header containing any of the words. If nothing matches
        /// and numericFallback is set, it takes the first column whose data cell holds a double,
        /// else column 0; without the fallback it returns -1.
        /// </summary>
        private static int Guess(ReconcileTool.Table t, string[] words, bool numericFallback)
        {
            for (var c = 0; c < t.Cols; c++)
                if (words.Any(w => t.Headers[c].Contains(w))) return c;
            if (!numericFallback) return -1;
            // Values is indexed from 1 by column, so c runs 1..Cols and c - 1 gives the header
            // index; row Math.Min(2, Rows) is the first row under the header, or row 1 when the
            // table has one row.
            for (var c = 1; c <= t.Cols; c++) if (t.Values[Math.Min(2, t.Rows), c] is double) return c - 1;
            return 0;
        }

        /// <summary>
        /// A fresh Map is built from the controls on each read, and subtracting 1 turns "none" into
        /// -1. Date matching is on only if the box is ticked and both sides have a real date
        /// column. An unparseable tolerance (null from Reconciler.Amount) becomes 0.
        /// </summary>
        public Map Mapping => new Map
        {
            AmountA = amtA.SelectedIndex,
            DateA = dateA.SelectedIndex - 1,
            TextA = txtA.SelectedIndex - 1,
            AmountB = amtB.SelectedIndex,
            DateB = dateB.SelectedIndex - 1,
            TextB = txtB.SelectedIndex - 1,
            Colour = cColour.Checked,
            Options = new RecOptions
            {
                Sign = sOpp.Checked ? SignMode.Opposite : sAbs.Checked ? SignMode.Ignore : SignMode.Same,
                AmountTolerance = TaldaLor.Core.Reconciler.Amount(tTol.Text) ?? 0,
                UseDate = cDate.Checked && dateA.SelectedIndex > 0 && dateB.SelectedIndex > 0,
                DateToleranceDays = (int)nDays.Value
            }
        };
    }
}
