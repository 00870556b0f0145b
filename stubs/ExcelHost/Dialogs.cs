/*
 * Stand-in for the person in front of Excel, for scripted runs: every modal window the add-in
 * opens (message boxes, dialogs, the input box) is described on stdout when it appears, and an
 * answer queued with the host's `answer` command fills its fields and presses one of its buttons.
 * Answers are queued before the command that opens the windows and go, in order, to the newest
 * open window (one that stays open gets the next answer too); those the command leaves unused are
 * dropped. Without an answer a window waits for a person, as in Excel.
 *   answer [FIELD=VALUE ...] BUTTON   FIELD is a control's Name or #n, the n-th input field (1-based);
 *   answer path=DIR                   chooses DIR in a folder browser
 * A list field takes the items to check or select separated by ";" ("*" = all).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ExcelHost
{
    internal static class Dialogs
    {
        static readonly Queue<List<string>> answers = new Queue<List<string>>();
        static readonly HashSet<Form> seen = new HashSet<Form>();
        static Timer timer;

        public static void Start()
        {
            timer = new Timer { Interval = 150 };
            timer.Tick += (s, e) => Tick();
            timer.Start();
        }

        public static void Queue(string text) => answers.Enqueue(Split(text));
        /// <summary>Answers belong to the command that follows them; what it left unused is dropped (and told).</summary>
        public static void DropUnused()
        {
            foreach (var a in answers) Console.Error.WriteLine("answer not used (no window opened for it): " + string.Join(" ", a));
            answers.Clear();
        }

        /// <summary>Words separated by spaces; "double quotes" keep spaces (also after NAME=).</summary>
        static List<string> Split(string text)
        {
            var list = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in text)
            {
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                if (ch == ' ' && !quoted) { if (any) list.Add(cur.ToString()); cur.Clear(); any = false; continue; }
                cur.Append(ch); any = true;
            }
            if (any) list.Add(cur.ToString());
            return list;
        }

        static readonly Dictionary<Form, DateTime> answered = new Dictionary<Form, DateTime>();

        static void Tick()
        {
            seen.RemoveWhere(f => f.IsDisposed);
            foreach (var f in answered.Keys.Where(f => f.IsDisposed).ToList()) answered.Remove(f);
            var open = Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToList();
            foreach (var form in open.Where(f => !seen.Contains(f)))
            {
                seen.Add(form);
                Console.WriteLine("[window] " + Describe(form));
                Console.Out.Flush();
            }
            // the newest window gets the next answer; a window that stays open after an answer
            // (a search button, say) gets the next one a moment later, described again
            var top = open.LastOrDefault();
            if (top == null || answers.Count == 0) return;
            if (answered.TryGetValue(top, out DateTime at))
            {
                if ((DateTime.Now - at).TotalMilliseconds < 800) return;
                Console.WriteLine("[window] " + Describe(top));
            }
            answered[top] = DateTime.Now;
            var words = answers.Dequeue();
            // pressed after this tick returns: a window the button opens then gets its answer from the next ticks
            top.BeginInvoke((Action)(() => { Answer(top, words); Console.Out.Flush(); }));
        }

        static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (var d in All(child)) yield return d;
            }
        }

        static bool IsInput(Control c) => c is TextBoxBase || c is ComboBox || c is NumericUpDown || c is CheckBox || c is RadioButton || c is DateTimePicker || c is ListBox;

        static string Describe(Form form)
        {
            var parts = new List<string> { form.Text };
            // a message box draws its text itself
            var msg = form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                          .FirstOrDefault(f => f.FieldType == typeof(string) && f.Name.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0);
            if (msg?.GetValue(form) is string m && m.Length > 0) parts.Add(m.Replace("\n", " / "));
            int n = 0;
            foreach (var c in All(form).Where(c => c.Visible))
            {
                if (c is Label && c.Text.Trim().Length > 0) parts.Add(c.Text.Replace("\n", " / "));
                else if (IsInput(c))
                {
                    string v = c is CheckBox cb ? (cb.Checked ? "on" : "off") + " " + cb.Text : c is RadioButton rb ? (rb.Checked ? "(o) " : "( ) ") + rb.Text
                             : c is NumericUpDown nu ? nu.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                             : c is CheckedListBox cl ? string.Join("; ", cl.Items.Cast<object>().Select((x, i) => (cl.GetItemChecked(i) ? "[x] " : "[ ] ") + x))
                             : c is ListBox lb ? string.Join("; ", lb.Items.Cast<object>().Select((x, i) => (lb.GetSelected(i) ? "[x] " : "[ ] ") + x))
                             : c.Text;
                    parts.Add("#" + ++n + (string.IsNullOrEmpty(c.Name) ? "" : " " + c.Name) + "=" + v);
                }
            }
            var buttons = All(form).OfType<ButtonBase>().Where(b => b.Visible && !(b is CheckBox) && !(b is RadioButton)).Select(b => b.Text.Replace("&", "")).Where(t => t.Length > 0);
            parts.Add("buttons: " + string.Join(", ", buttons));
            return string.Join(" | ", parts);
        }

        static void Answer(Form form, List<string> words)
        {
            var inputs = All(form).Where(c => c.Visible && IsInput(c)).ToList();
            foreach (var w in words.Where(x => x.IndexOf('=') > 0))
            {
                int eq = w.IndexOf('=');
                string name = w.Substring(0, eq), value = w.Substring(eq + 1);
                // a folder browser has no text field: path=DIR chooses the folder and closes it with OK
                var owner = form.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
                if (name == "path" && owner is FolderBrowserDialog fbd)
                {
                    fbd.SelectedPath = value;
                    Console.WriteLine("[answer] " + string.Join(" ", words));
                    form.DialogResult = DialogResult.OK;
                    return;
                }
                Control c = name.StartsWith("#") && int.TryParse(name.Substring(1), out int k) && k >= 1 && k <= inputs.Count
                    ? inputs[k - 1] : All(form).FirstOrDefault(x => x.Name == name);
                if (c == null) { Console.Error.WriteLine("answer: no field '" + name + "'"); continue; }
                bool on = value == "on" || value == "true" || value == "1";
                switch (c)
                {
                    case CheckBox cb: cb.Checked = on; break;
                    case RadioButton rb: rb.Checked = on; break;
                    case ListBox list:
                        // the items named (separated by ;) are checked / selected, the others not
                        var wanted = value.Split(';').Select(x => x.Trim()).ToList();
                        for (int i = 0; i < list.Items.Count; i++)
                        {
                            bool want = wanted.Contains(Convert.ToString(list.Items[i])) || value == "*";
                            if (list is CheckedListBox chk) chk.SetItemChecked(i, want); else list.SetSelected(i, want);
                        }
                        break;
                    case NumericUpDown nu: nu.Value = decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case ComboBox combo:
                        int idx = combo.FindStringExact(value);
                        if (idx < 0 && value.StartsWith("@")) idx = int.Parse(value.Substring(1));
                        if (idx >= 0) combo.SelectedIndex = idx; else combo.Text = value;
                        break;
                    default: c.Text = value; break;
                }
            }
            string button = words.LastOrDefault(x => x.IndexOf('=') <= 0) ?? "OK";
            var target = All(form).OfType<ButtonBase>().Where(b => b.Visible && !(b is CheckBox) && !(b is RadioButton))
                                  .FirstOrDefault(b => string.Equals(b.Text.Replace("&", "").Trim(), button, StringComparison.OrdinalIgnoreCase))
                      ?? All(form).OfType<ButtonBase>().Where(b => b.Visible && !(b is CheckBox) && !(b is RadioButton))
                                  .FirstOrDefault(b => b.Text.Replace("&", "").IndexOf(button, StringComparison.OrdinalIgnoreCase) >= 0);
            Console.WriteLine("[answer] " + string.Join(" ", words));
            if (target is Button b) b.PerformClick();
            else if (target != null) { var click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance); click.Invoke(target, new object[] { EventArgs.Empty }); }
            else
            {
                Console.Error.WriteLine("answer: no button '" + button + "' in window '" + form.Text + "'; the window is cancelled");
                form.DialogResult = DialogResult.Cancel;
            }
        }
    }
}
