/*
 * Stand-in for Excel's Application.InputBox window: a small WinForms prompt with a text box,
 * OK and Cancel. Type 1 wants a number, 2 text, 8 a range reference typed as an address
 * ("A1:C10", "Sheet2!A1:B5"); Cancel or closing the window gives false, as Excel does.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ExcelStandIn
{
    internal static class InputPrompt
    {
        internal static object Ask(Application app, string prompt, string title, string dflt, int type)
        {
            string text = dflt;
            while (true)
            {
                text = Show(prompt, title, text);
                if (text == null) return false;
                if ((type & 8) != 0)
                {
                    try { return app.ParseReference(text); }
                    catch (Exception) { if (type == 8) { Warn("The reference is not valid: " + text); continue; } }
                }
                if ((type & 1) != 0)
                {
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
                    if (type == 1) { Warn("The number is not valid: " + text); continue; }
                }
                if ((type & 4) != 0 && bool.TryParse(text, out bool b)) return b;
                // Types 0 (formula), 16 (error) and 64 (array) are not handled and give the typed
                // text, unlike Excel.
                return text;
            }
        }

        static void Warn(string text) => MessageBox.Show(text, "Microsoft Excel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

        /// <summary>The text entered, or null for Cancel.</summary>
        static string Show(string prompt, string title, string text)
        {
            // A WinForms dialog stands in for Excel's, which also lets a range be picked with the
            // mouse.
            using (var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                                         StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(380, 150), ShowInTaskbar = false })
            {
                var label = new Label { Text = prompt, Location = new Point(10, 10), Size = new Size(280, 80), AutoSize = false };
                var box = new TextBox { Text = text, Location = new Point(10, 100), Width = 360, Name = "input" };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(295, 10), Width = 75 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(295, 40), Width = 75 };
                form.Controls.AddRange(new Control[] { label, box, ok, cancel });
                form.AcceptButton = ok; form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
