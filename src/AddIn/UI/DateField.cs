/*
 * Builds a compact Shamsi date input: a text box the user types into and a button that opens a
 * popup picker below it. Value converts between the box text and a Gregorian DateTime, parsing
 * through SmartDate on every read and writing a slash-formatted Jalali date. The picker writes
 * back through the same setter, so every change reaches listeners through the box's TextChanged.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TaldaLor.Core;

namespace TaldaLor.AddIn.UI
{
    // A singular Persian date field: a direct Shamsi text box (parsed via
    // SmartDate) next to its own picker button.
    internal sealed class DateField : FlowLayoutPanel
    {
        private readonly TextBox box;
        private readonly Button btn;
        public event EventHandler DateChanged;

        public DateField(DateTime? initial, float scale)
        {
            AutoSize = true;
            WrapContents = false;
            // Right-to-left flow places the box, added first, at the right with the button to its
            // left.
            FlowDirection = FlowDirection.RightToLeft;
            Margin = new Padding(2);

            box = new TextBox
            {
                Width = (int)(110 * scale), Font = UiFonts.Fa(10f, true),
                TextAlign = HorizontalAlignment.Center, Margin = new Padding(0, 2, 0, 2)
            };
            // The button's height follows the box, whose height is already set by its font at this
            // point.
            btn = new Button
            {
                Width = (int)(30 * scale), Height = box.Height + 2,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                Margin = new Padding(2, 1, 0, 0), BackColor = Color.White
            };
            btn.FlatAppearance.BorderColor = Palette.Border;
            btn.FlatAppearance.MouseOverBackColor = Palette.Hover;
            // Without the embedded icon, the button falls back to an ellipsis label.
            Stream s = typeof(DateField).Assembly.GetManifestResourceStream("TaldaLor.AddIn.Icons.picker.png");
            if (s != null)
                using (s) using (Image full = Image.FromStream(s))
                    btn.Image = new Bitmap(full, new Size((int)(18 * scale), (int)(18 * scale)));
            else btn.Text = "…";

            Controls.Add(box);
            Controls.Add(btn);
            // Set before the TextChanged handler is attached, so the initial value does not raise
            // DateChanged.
            if (initial.HasValue) Value = initial;

            box.TextChanged += delegate { if (DateChanged != null) DateChanged(this, EventArgs.Empty); };
            btn.Click += delegate { Pick(); };
        }

        // The typed date as a Gregorian DateTime; null when empty/unparseable.
        public DateTime? Value
        {
            get
            {
                SmartDateResult r = SmartDate.Parse(box.Text, false, new SmartDateOptions());
                return r.Ok ? (DateTime?)r.Date : null;
            }
            set
            {
                if (!value.HasValue) { box.Text = ""; return; }
                JDate j = JalaliCalendar.FromGregorian(value.Value);
                box.Text = DateInput.FormatSlash(j.Year, j.Month, j.Day, true);
            }
        }

        // What is in the box, or null when empty/unparseable.
        public string ValidText
        {
            // Returns the raw text only when it parses, so callers never receive unparsed input.
            get { return Value.HasValue ? box.Text : null; }
        }

        private void Pick()
        {
            // Screen point at the button's bottom-right corner that anchors the popup; with no
            // date, the picker opens on today and is told there is no current value.
            Point below = btn.PointToScreen(new Point(btn.Width, btn.Height));
            Form parent = FindForm();
            PickResult pr = PersianDatePickerForm.Pick(parent,
                Value.HasValue ? Value.Value : DateTime.Today, Value.HasValue, below);
            // Any other result kind leaves the field unchanged.
            if (pr.Kind == PickKind.Date) Value = pr.Date;
            else if (pr.Kind == PickKind.Clear) Value = null;
        }
    }
}
