/*
 * The licence dialog: the trial or licence status, this computer's id, the stored key, and the
 * actions activate with a key, check again, release this computer and buy. Server and network
 * failures are shown as ServerApi.NetworkMessage words them. The status follows
 * LicenseManager.Changed, which may fire on the background licence thread, so the refresh is
 * marshalled to the dialog's own thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using TaldaLor.AddIn.Licensing;

namespace TaldaLor.AddIn.UI
{
    internal sealed class LicenseDialog : StDialog
    {
        readonly Label status, key;
        readonly TextBox keyBox;
        readonly Button release;

        public static void ShowDialogFor()
        {
            using (var dlg = new LicenseDialog())
                dlg.ShowDialog(new ExcelIO.Owner());
        }

        LicenseDialog() : base("لایسنس", "وضعیت دورهٔ آزمایشی یا لایسنس، فعال‌سازی و خرید", 520, 360)
        {
            var s = Stack();
            status = Plain(new Label { AutoSize = true, Font = UiFonts.Fa(10f, true) });
            s.Controls.Add(Row(null, status));
            var id = Plain(new TextBox { Text = MachineId.Display, ReadOnly = true, Width = Px(220), BackColor = Palette.Footer, TextAlign = HorizontalAlignment.Center });
            s.Controls.Add(Row("شناسهٔ این رایانه:", id));
            key = Plain(new Label { AutoSize = true, Margin = new Padding(Px(2), Px(6), Px(2), 0) });
            s.Controls.Add(Row("کلید ثبت‌شده:", key));

            var g = Group("فعال‌سازی");
            var gs = Stack();
            keyBox = Box("", 200);
            var activate = new Button { Text = "فعال‌سازی", Width = Px(100), Height = Px(28), FlatStyle = FlatStyle.Flat, BackColor = Palette.Primary, ForeColor = Color.White, UseVisualStyleBackColor = false, Font = UiFonts.Fa(9.5f, true) };
            activate.FlatAppearance.BorderColor = Palette.Primary;
            activate.Click += delegate { ActivateKey(); };
            gs.Controls.Add(Row("کلید لایسنس:", keyBox, activate));
            gs.Controls.Add(Row(null, Note("کلید را از ایمیل خرید کپی کنید. فعال‌سازی به اینترنت نیاز دارد.")));
            g.Controls.Add(gs);
            g.Dock = DockStyle.None;
            g.Size = new Size(Px(470), Px(96));
            s.Controls.Add(g);
            Body.Controls.Add(s);

            AddButton("بستن", false, delegate { Close(); }, 80);
            AddButton("خرید لایسنس", false, delegate { Buy(); });
            AddButton("بررسی دوباره", false, delegate { CheckAgain(); });
            release = AddButton("آزادسازی این رایانه", false, delegate { Release(); }, 130);
            AcceptButton = activate;
            ActiveControl = keyBox;

            ShowStatus();
            LicenseManager.Changed += OnChanged;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            LicenseManager.Changed -= OnChanged;
            base.OnFormClosed(e);
        }

        void OnChanged()
        {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)ShowStatus); } catch { }
        }

        void ShowStatus()
        {
            status.Text = LicenseManager.StatusText.Replace("\r\n", "\n");
            status.ForeColor = LicenseManager.IsPro ? Palette.Primary : Palette.Friday;
            key.Text = string.IsNullOrEmpty(LicenseManager.Key) ? "—" : LicenseManager.Key;
            release.Enabled = !string.IsNullOrEmpty(LicenseManager.Key);
        }

        /// <summary>Runs a server action with the wait cursor, showing its message or its failure.</summary>
        void Run(Func<string> action)
        {
            string msg = null;
            Exception error = null;
            try { Cursor = Cursors.WaitCursor; msg = action(); }
            catch (Exception ex) { error = ex; }
            Cursor = Cursors.Default;
            ShowStatus();
            if (error != null) Msg.Error(ServerApi.NetworkMessage(error));
            else Msg.Info(msg);
        }

        void ActivateKey()
        {
            if (keyBox.Text.Trim().Length == 0) { Msg.Error("کلید لایسنس را وارد کنید."); return; }
            Run(() => LicenseManager.Activate(keyBox.Text));
        }

        void CheckAgain()
        {
            Run(() => LicenseManager.CheckIn() ? LicenseManager.StatusText : "کلیدی روی این رایانه فعال نیست که بررسی شود.");
        }

        void Release()
        {
            if (MessageBox.Show("لایسنس از این رایانه برداشته شود تا روی رایانهٔ دیگری فعال شود؟", "TaldaLor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != DialogResult.Yes) return;
            Run(LicenseManager.Deactivate);
        }

        static void Buy()
        {
            try { Process.Start(LicenseConfig.BuyUrl); }
            catch { Msg.Error("مرورگر باز نشد. این نشانی را در مرورگر باز کنید:\n" + LicenseConfig.BuyUrl); }
        }
    }
}
