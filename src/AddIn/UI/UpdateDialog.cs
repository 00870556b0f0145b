/*
 * The update dialog. CheckNow asks the site for the newest release and says so when this version
 * is current; Offer shows a release (version, date, notes, size) with Install, Skip this version
 * and Later. Install runs Updater.Install on a worker thread with its progress shown, then asks
 * the user to close and reopen Excel. Every error is caught and shown here, because Offer also
 * runs from a queued macro that has no handler of its own.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using TaldaLor.AddIn.Licensing;

namespace TaldaLor.AddIn.UI
{
    internal static class UpdateDialog
    {
        public static void CheckNow()
        {
            ReleaseInfo rel;
            try { rel = Updater.Check(); }
            catch (Exception ex) { Msg.Error(ServerApi.NetworkMessage(ex)); return; }
            if (rel == null || rel.Version <= Updater.CurrentVersion)
                Msg.Info("نسخهٔ نصب‌شده (" + Updater.CurrentVersion + ") تازه‌ترین نسخه است.");
            else Offer(rel, false);
        }

        /// <summary>automatic is true for the offer made by the background check at start.</summary>
        public static void Offer(ReleaseInfo rel, bool automatic)
        {
            try
            {
                using (var dlg = new OfferForm(rel, automatic))
                    dlg.ShowDialog(new ExcelIO.Owner());
            }
            catch (Exception ex) { try { Msg.Error("خطا: " + ex.Message); } catch { } }
        }

        static string SizeText(long bytes)
        {
            if (bytes <= 0) return "نامشخص";
            return bytes >= 1024 * 1024 ? (bytes / 1048576.0).ToString("0.0") + " مگابایت" : Math.Max(1, bytes / 1024) + " کیلوبایت";
        }

        sealed class OfferForm : StDialog
        {
            readonly ReleaseInfo rel;
            readonly ProgressBar bar;
            readonly Label state;
            readonly Button install, skip, later;
            bool busy;

            public OfferForm(ReleaseInfo rel, bool automatic)
                : base("به‌روزرسانی", automatic ? "نسخهٔ تازه‌ای از TaldaLor منتشر شده است" : "نسخهٔ تازه در سایت", 440, 330)
            {
                this.rel = rel;
                var s = Stack();
                s.Controls.Add(Row(null, Plain(new Label { Text = "نسخهٔ تازه: " + rel.Version + "    نسخهٔ نصب‌شده: " + Updater.CurrentVersion, AutoSize = true })));
                if (!string.IsNullOrEmpty(rel.Date)) s.Controls.Add(Row(null, Plain(new Label { Text = "تاریخ انتشار: " + rel.Date, AutoSize = true })));
                s.Controls.Add(Row(null, Plain(new Label { Text = "حجم: " + SizeText(rel.Size), AutoSize = true })));
                if (!string.IsNullOrEmpty(rel.Notes))
                    s.Controls.Add(Plain(new TextBox
                    {
                        Text = rel.Notes.Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, ReadOnly = true,
                        ScrollBars = ScrollBars.Vertical, Width = Px(400), Height = Px(90), BackColor = Palette.Footer
                    }));
                bar = new ProgressBar { Width = Px(400), Height = Px(14), Minimum = 0, Maximum = 100, Visible = false };
                state = Note("پس از نصب، اکسل را ببندید و دوباره باز کنید.");
                s.Controls.Add(bar);
                s.Controls.Add(state);
                Body.Controls.Add(s);

                install = AddButton("نصب", true, delegate { Install(); });
                skip = AddButton("از این نسخه بگذر", false, delegate { Updater.Skip(this.rel.Version); Close(); }, 130);
                later = AddButton("بعداً", false, delegate { Close(); });
                AcceptButton = install;
                ActiveControl = install;
            }

            void Install()
            {
                busy = true;
                install.Enabled = skip.Enabled = later.Enabled = false;
                bar.Visible = true;
                state.Text = "در حال دریافت…";
                var t = new Thread(delegate ()
                {
                    Exception error = null;
                    try { Updater.Install(rel, p => Ui(() => bar.Value = Math.Max(0, Math.Min(100, p)))); }
                    catch (Exception ex) { error = ex; }
                    Ui(() => Finish(error));
                }) { IsBackground = true, Name = "ST-Install" };
                t.Start();
            }

            void Ui(Action a)
            {
                try { if (!IsDisposed) BeginInvoke(a); } catch { }
            }

            void Finish(Exception error)
            {
                busy = false;
                if (error == null)
                {
                    Msg.Info("نسخهٔ " + rel.Version + " نصب شد. اکسل را ببندید و دوباره باز کنید تا نسخهٔ تازه بارگذاری شود.");
                    Close();
                    return;
                }
                // the installer's own failures carry Persian text; transport failures get the network message
                Msg.Error(error is InvalidOperationException ? error.Message : ServerApi.NetworkMessage(error));
                bar.Visible = false;
                state.Text = "نصب انجام نشد.";
                install.Enabled = skip.Enabled = later.Enabled = true;
            }

            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                // the swap must not be cut off half way
                if (busy) e.Cancel = true;
                base.OnFormClosing(e);
            }
        }
    }
}
