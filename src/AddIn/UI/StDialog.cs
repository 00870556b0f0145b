/*
 * Builds a right-to-left dialog shell that derived dialogs fill with content. The constructor
 * measures the screen DPI into DpiScale first, because every size after that goes through Px. It
 * then docks a painted header, a button bar and a body panel. The protected helpers return controls
 * that are scaled by Px and styled through Plain, and the caller adds them to Body or ButtonBar.
 * AlignRight and RightAlignCells attach event handlers that keep children and grid cells
 * right-aligned after layout changes. HeaderPanel reads the title, the subtitle and Px from the
 * dialog that owns it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TaldaLor.AddIn.UI
{
    /// <summary>
    /// Right-to-left base dialog with a painted header, a body panel and a button bar.
    /// Each container right-aligns its own children
    /// (see <see cref="StDialog.Stack"/>, <see cref="StDialog.AlignRight"/> and
    /// <see cref="StDialog.RightAlignCells"/>).
    /// </summary>
    internal class StDialog : Form
    {
        /// <summary>
        /// Fill area where derived dialogs place their content; it is padded 14 units at each side,
        /// 10 at the top and 6 at the bottom.
        /// </summary>
        protected readonly Panel Body;
        protected readonly FlowLayoutPanel ButtonBar;
        private readonly string title;
        private readonly string subtitle;
        /// <summary>
        /// DPI scale factor, set once in the constructor and read by Px; for example 1.5 on a
        /// 144-dpi screen.
        /// </summary>
        protected readonly float DpiScale;

        /// <summary>
        /// Alignment that renders right-aligned under the form's RightToLeft setting.
        /// </summary>
        internal const ContentAlignment RtlRight = ContentAlignment.MiddleLeft;

        /// <summary>
        /// Width and height are in 96-dpi design units; Px converts them to pixels for ClientSize.
        /// </summary>
        public StDialog(string title, string subtitle, int width, int height)
        {
            this.title = title;
            this.subtitle = subtitle;

            // DpiScale must be set before the first Px call at ClientSize, otherwise Px would multiply
            // by zero.
            using (Graphics g = CreateGraphics())
            { DpiScale = g.DpiX / 96f; }

            Text = "TaldaLor – " + title;
            RightToLeft = RightToLeft.Yes;
            // Layout is not mirrored, so docking and the header painting keep left-to-right
            // coordinates, while text still renders right to left.
            RightToLeftLayout = false;
            Font = UiFonts.Fa(9.5f, false);
            BackColor = Color.White;

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // For example, width 400 at scale 1.5 gives a client width of 600 pixels.
            ClientSize = new Size(Px(width), Px(height));
            KeyPreview = true;

            HeaderPanel header = new HeaderPanel(this)
            {
                Dock = DockStyle.Top,
                Height = Px(62)
            };

            ButtonBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = Px(54),
                FlowDirection = FlowDirection.RightToLeft,
                // As in Row: a right-to-left bar would mirror the flow back to left-to-right.
                RightToLeft = RightToLeft.No,
                Padding = new Padding(Px(12), Px(10), Px(12), Px(10)),
                BackColor = Palette.Footer
            };

            Body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(Px(14), Px(10), Px(14), Px(6))
            };

            // Body is added first so that it is docked last; its Fill then takes only the space
            // left after the header and the button bar claim their edges.
            Controls.Add(Body);
            Controls.Add(ButtonBar);
            Controls.Add(header);
        }

        /// <summary>Scales a 96-dpi design measurement to the current screen DPI.</summary>
        protected int Px(float v) { return (int)System.Math.Round(v * DpiScale); }

        /// <summary>
        /// Escape closes the dialog with Cancel whichever control has focus; returning true marks
        /// the key as handled, and all other keys go to the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// ButtonBar flows right to left, so the first button added sits at the right edge. The
        /// width is in design units and defaults to 110.
        /// </summary>
        protected Button AddButton(string text, bool primary, System.EventHandler click, int width = 110)
        {
            Button b = new Button
            {
                Text = text,
                Width = Px(width),
                Height = Px(32),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                BackColor = primary ? Palette.Primary : Color.White,
                ForeColor = primary ? Color.White : Palette.Text,
                Font = UiFonts.Fa(9.5f, primary),
                Margin = new Padding(Px(4), 0, Px(4), 0),
                UseVisualStyleBackColor = false
            };
            // A primary button is filled with the primary color, uses a bold font and darkens to
            // HeaderBottom on hover; other buttons are white with a plain border.
            b.FlatAppearance.BorderColor = primary ? Palette.Primary : Palette.Border;
            b.FlatAppearance.MouseOverBackColor = primary ? Palette.HeaderBottom : Palette.Hover;
            b.Click += click;
            ButtonBar.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// The group box is returned unattached; the caller adds it and fills it, for example with
        /// a Stack.
        /// </summary>
        protected GroupBox Group(string text)
        {
            return new GroupBox
            {
                Text = text,
                Dock = DockStyle.Fill,
                Font = UiFonts.Fa(9.0f, true),
                ForeColor = Palette.Primary,
                Padding = new Padding(Px(8), Px(6), Px(8), Px(6))
            };
        }

        /// <summary>
        /// Applies the standard font and text color to a control.
        /// </summary>
        protected static T Plain<T>(T c) where T : Control
        {
            // Returns the same instance, so callers can wrap an object initializer in a single
            // expression.
            c.Font = UiFonts.Fa(9.5f, false);
            c.ForeColor = Palette.Text;
            return c;
        }

        /// <summary>Auto-sized radio button with the standard font (use inside a Stack FlowLayoutPanel).</summary>
        protected RadioButton Radio(string text, bool check = false)
        {
            return Plain(new RadioButton { Text = text, Checked = check, AutoSize = true, Margin = new Padding(Px(2)) });
        }

        /// <summary>
        /// Auto-sized check box with the standard font.
        /// </summary>
        protected CheckBox Check(string text, bool check = false)
        {
            return Plain(new CheckBox { Text = text, Checked = check, AutoSize = true, Margin = new Padding(Px(2)) });
        }

        /// <summary>
        /// Muted one-line note (caution text under a check box, etc.); the color defaults to Palette.Muted.
        /// </summary>
        protected Label Note(string text, Color? color = null)
        {
            // Not passed through Plain, so it keeps its smaller 8.5 font and muted or given color.
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = UiFonts.Fa(8.5f, false),
                ForeColor = color ?? Palette.Muted,
                RightToLeft = RightToLeft.Yes,
                Margin = new Padding(Px(2))
            };
        }

        /// <summary>
        /// Body stack: top-down, no wrapping, scrollable; its children are right-aligned by AlignRight.
        /// </summary>
        protected FlowLayoutPanel Stack()
        {
            // No wrapping plus AutoScroll gives a single scrolling column; AlignRight then widens
            // each row to the panel.
            FlowLayoutPanel s = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };
            AlignRight(s);
            return s;
        }

        /// <summary>
        /// Stretches nested flow panels, labels, check boxes and radio buttons to the panel's
        /// width so they align right; re-applied on resize, on added controls and on handle creation.
        /// </summary>
        protected static void AlignRight(FlowLayoutPanel s)
        {
            // The busy flag is shared by all three handlers, so a call that arrives while children
            // are being resized returns at once.
            bool busy = false;
            s.RightToLeft = RightToLeft.Yes;
            System.EventHandler fix = delegate
            {
                if (busy) return;
                busy = true;
                try
                {
                    // Usable width: for example, client width 400 with no padding and a visible
                    // 17-pixel scrollbar gives 383.
                    int w = s.ClientSize.Width - s.Padding.Horizontal
                          - (s.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0);
                    foreach (Control c in s.Controls)
                    {
                        if (c is FlowLayoutPanel || c is Label || c is CheckBox || c is RadioButton)
                        {
                            // Subtracts the child's margins (383 minus 4 gives 379) and never goes
                            // below 10 on a very narrow panel; a minimum height of 0 leaves auto
                            // height alone.
                            int mw = System.Math.Max(10, w - c.Margin.Horizontal);
                            // Assigns only when the value changes, to avoid a needless layout
                            // pass.
                            if (c.MinimumSize.Width != mw)
                                c.MinimumSize = new Size(mw, 0);
                            // MiddleLeft renders right-aligned under the inherited RightToLeft
                            // setting, which is the same rule RtlRight relies on.
                            Label l = c as Label;
                            if (l != null)
                                l.TextAlign = ContentAlignment.MiddleLeft;
                        }
                    }
                }
                finally { busy = false; }
            };
            // Runs on resize, for each newly added child so it is sized at once, and on handle
            // creation, when real sizes are first known.
            s.Resize += fix;
            s.ControlAdded += delegate { fix(null, null); };
            s.HandleCreated += delegate { fix(null, null); };
        }

        /// <summary>
        /// Read-only, full-row-select grid in right-to-left layout whose text cells are
        /// painted right-aligned.
        /// </summary>
        protected DataGridView Grid()
        {
            DataGridView g = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RightToLeft = RightToLeft.Yes,
                EnableHeadersVisualStyles = false,
                GridColor = Palette.Line,
                ColumnHeadersDefaultCellStyle = { BackColor = Palette.Footer, ForeColor = Palette.Text, Font = UiFonts.Fa(9.0f, true) },
                DefaultCellStyle = { Font = UiFonts.Fa(9.0f, false), SelectionBackColor = Palette.Hover, SelectionForeColor = Palette.Text },
                RowTemplate = { Height = Px(24) }
            };
            // Text is kept 6 design units away from the cell edges.
            RightAlignCells(g, Px(6));
            return g;
        }

        /// <summary>
        /// Paints column headers and non-editing text cells right-aligned with right-to-left
        /// text; other cells are left to the grid.
        /// </summary>
        internal static void RightAlignCells(DataGridView g, int pad)
        {
            g.CellPainting += (o, e) =>
            {
                // Column index -1 is the row-header column, which is left to default painting.
                if (e.ColumnIndex < 0) return;
                // Row -1 is the column header and is always painted here; in data rows only text
                // cells that are not being edited are painted, so other cell types and the editing
                // control keep their own drawing.
                if (e.RowIndex >= 0)
                {
                    var c = g[e.ColumnIndex, e.RowIndex] as DataGridViewTextBoxCell;
                    if (c == null || c.IsInEditMode) return;
                }
                // Passing true paints the selection background when the cell is selected.
                e.PaintBackground(e.ClipBounds, true);
                // Header cells never use selection colors; only selected data rows do.
                bool sel = e.RowIndex >= 0 && (e.State & DataGridViewElementStates.Selected) != 0;
                var cs = e.CellStyle;
                System.Drawing.Color fore = sel ? cs.SelectionForeColor : cs.ForeColor;
                // Shrinks the cell only horizontally; for example, a 100-pixel cell with pad 6
                // leaves 88 pixels for text.
                System.Drawing.Rectangle r = System.Drawing.Rectangle.Inflate(e.CellBounds, -pad, 0);
                // A null formatted value becomes an empty string; long text ends in an ellipsis,
                // and NoPrefix keeps an ampersand visible as written.
                TextRenderer.DrawText(e.Graphics, System.Convert.ToString(e.FormattedValue), cs.Font, r, fore,
                    TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // Marks the cell as painted so the grid does not draw its own content over this
                // text.
                e.Handled = true;
            };
        }

        protected TextBox Box(string text = "", int width = 160)
        {
            return Plain(new TextBox { Text = text, Width = Px(width), Margin = new Padding(Px(2)) });
        }

        /// <summary>
        /// DropDownList allows only the listed items and no typed text.
        /// </summary>
        protected ComboBox Combo(int width = 200)
        {
            return Plain(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Px(width), Margin = new Padding(Px(2)) });
        }

        protected NumericUpDown Number(decimal value, decimal min, decimal max, int width = 80)
        {
            // The initializer sets Minimum and Maximum before Value; setting a Value outside the
            // default range first would throw.
            return Plain(new NumericUpDown { Minimum = min, Maximum = max, Value = value, Width = Px(width), Margin = new Padding(Px(2)) });
        }

        /// <summary>Row: an optional label followed by the given controls, laid out right to left.</summary>
        protected FlowLayoutPanel Row(string label, params Control[] controls)
        {
            // The row itself is not RightToLeft, but it flows right to left, so the label sits at
            // the right edge and the controls follow it leftward.
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                RightToLeft = RightToLeft.No,
                Margin = new Padding(0, Px(2), 0, Px(2))
            };

            // A null label gives a row made only of the controls.
            if (label != null)
            {
                // The 6-unit top margin lowers the label text to line up with the text boxes next
                // to it.
                row.Controls.Add(Plain(new Label
                {
                    Text = label,
                    AutoSize = true,
                    RightToLeft = RightToLeft.Yes,
                    Margin = new Padding(Px(2), Px(6), Px(6), 0)
                }));
            }

            foreach (var c in controls)
            {
                // Each control gets RightToLeft for its own text, because the row does not pass it
                // down.
                c.RightToLeft = RightToLeft.Yes;
                row.Controls.Add(c);
            }

            return row;
        }

        /// <summary>
        /// As a nested class it reads the dialog's private title and subtitle when painting.
        /// </summary>
        private sealed class HeaderPanel : Panel
        {
            private readonly StDialog dialog;

            public HeaderPanel(StDialog dialog)
            {
                this.dialog = dialog;
                // Double buffering lets the gradient repaint without flicker.
                DoubleBuffered = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                Rectangle r = ClientRectangle;

                using (System.Drawing.Drawing2D.LinearGradientBrush br =
                    new System.Drawing.Drawing2D.LinearGradientBrush(r, Palette.HeaderTop, Palette.HeaderBottom,
                        System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                { g.FillRectangle(br, r); }

                // Accent strip 56 by 3 units along the bottom, ending 14 units before the right
                // edge; at scale 1 with a right edge of 400, it spans x 330 to 386.
                using (System.Drawing.SolidBrush accent = new System.Drawing.SolidBrush(Palette.Accent))
                { g.FillRectangle(accent, r.Right - dialog.Px(70), r.Bottom - dialog.Px(3), dialog.Px(56), dialog.Px(3)); }

                using (Font tf = UiFonts.Fa(12.5f, true))
                using (Font sf = UiFonts.Fa(8.5f, false))
                {
                    // The title box is inset 14 units at each side and 30 units tall, starting 6
                    // units from the top.
                    Draw.Text(g, dialog.title, tf, Color.White,
                        new RectangleF(dialog.Px(14), dialog.Px(6), r.Width - dialog.Px(28), dialog.Px(30)), -1, true);
                    // The subtitle is drawn in white with alpha 215, so it shows slightly dimmer
                    // than the title in the band below it.
                    Draw.Text(g, dialog.subtitle, sf, Color.FromArgb(215, 255, 255, 255),
                        new RectangleF(dialog.Px(14), dialog.Px(34), r.Width - dialog.Px(28), dialog.Px(22)), -1, true);
                }
            }
        }
    }
}
