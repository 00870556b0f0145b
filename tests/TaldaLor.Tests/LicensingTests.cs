/*
 * The start-up licence state, the gated date functions, Ctrl+Shift+J and Ctrl+Shift+D on the Excel
 * stand-in (the picker answered as a person would, by its buttons), the trial rules, the licence calls that
 * need no key, ServerApi and Updater.Check against the site stand-in, and ProGate. Expired trials
 * are made with Trial's own seal; every test that changes the trial record or the licence values
 * puts the raw copies back afterwards, and the collection runs alone so no other test sees them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using SiteServer;
using TaldaLor.AddIn;
using TaldaLor.AddIn.Licensing;
using TaldaLor.AddIn.UI;
using TaldaLor.Core;
using Xunit;
using static TaldaLor.Tests.TestKit;

namespace TaldaLor.Tests
{
    /// <summary>
    /// Tests in this collection never run alongside any other test, because they rewrite the
    /// per-user registry values, the trial file and LicenseManager's static status that every test
    /// reads.
    /// </summary>
    [CollectionDefinition("Licence", DisableParallelization = true)]
    public class LicenceCollection { }

    [Collection("Licence")]
    public class LicensingTests
    {
        /// <summary>
        /// These flags reach Trial's private static members, FilePath and Seal, so the tests can
        /// build trial records in the same format the add-in writes.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        static string TrialFile => (string)typeof(Trial).GetProperty("FilePath", Private).GetValue(null);
        /// <summary>
        /// Returns the sealed record for a first-use and a last-use time; the tests write the same
        /// text into both the registry value T and the trial file.
        /// </summary>
        static string Seal(DateTime first, DateTime last) => (string)typeof(Trial).GetMethod("Seal", Private).Invoke(null, new object[] { first, last });

        /// <summary>Keeps the raw trial copies, the licence values and the Server setting, and puts them back.</summary>
        sealed class Saved : IDisposable
        {
            /// <summary>
            /// The field initializers read the current values when Saved is created, before the
            /// test body changes them.
            /// </summary>
            readonly string t = LicenseManager.Reg("T"), key = LicenseManager.Reg("Key"), token = LicenseManager.Reg("Token"), server;
            /// <summary>
            /// Null means no trial file existed, so Dispose deletes any file the test created
            /// instead of leaving one behind.
            /// </summary>
            readonly string file = File.Exists(TrialFile) ? File.ReadAllText(TrialFile) : null;
            public Saved()
            {
                // The subkey may be missing on a new profile; the null-conditional call then
                // leaves server null, and Dispose removes the value.
                using (var k = Registry.CurrentUser.OpenSubKey("Software\\TaldaLor")) server = k?.GetValue("Server") as string;
            }
            public void Dispose()
            {
                LicenseManager.SetReg("T", t); LicenseManager.SetReg("Key", key); LicenseManager.SetReg("Token", token);
                // Restores the trial file to its saved text, or removes it if there was none.
                if (file == null) { if (File.Exists(TrialFile)) File.Delete(TrialFile); } else File.WriteAllText(TrialFile, file);
                // CreateSubKey opens or creates the key. DeleteValue with false does not throw
                // when the value is already absent.
                using (var k = Registry.CurrentUser.CreateSubKey("Software\\TaldaLor"))
                    if (server == null) k.DeleteValue("Server", false); else k.SetValue("Server", server);
                // Re-evaluates so that LicenseManager's static status reflects the restored values
                // rather than the test's record.
                LicenseManager.Evaluate();
            }
        }

        /// <summary>
        /// Writes the two copies of the trial record: the registry value T and the trial file. A
        /// null file copy removes the file, leaving only the registry copy.
        /// </summary>
        static void Record(string registryCopy, string fileCopy)
        {
            LicenseManager.SetReg("T", registryCopy);
            if (fileCopy == null) File.Delete(TrialFile); else File.WriteAllText(TrialFile, fileCopy);
        }

        /// <summary>
        /// The site's log output is discarded. A null releases folder and pretty permalinks are the
        /// defaults most tests use.
        /// </summary>
        static Site StartSite(string releases = null, bool pretty = true) => new Site(0, releases, pretty) { Log = _ => { } }.Start();

        [Fact]
        public void Start_on_a_new_profile_runs_a_14_day_trial()
        {
            // No Saved here, so the test uses whatever record the profile holds. The asserted text
            // pins the count at 14 days left, and IsPro is true during a trial.
            LicenseManager.Evaluate();
            Assert.Equal(LicenseStatus.Trial, LicenseManager.Status);
            Assert.True(LicenseManager.IsPro);
            Assert.Equal("دورهٔ آزمایشی: ۱۴ روز باقی مانده — همهٔ امکانات فعال است.", LicenseManager.StatusText);
            // both sealed copies written, the same text
            Assert.Equal(LicenseManager.Reg("T"), File.ReadAllText(TrialFile));
        }

        [Fact]
        public void Gated_date_functions_compute_during_the_trial()
        {
            LicenseManager.Evaluate();
            // Each gated function must return its computed value, not the refusal text seen in the
            // expired-trial test. 45506 is the Excel serial of 2 August 2024, which is 1403/05/12.
            Assert.Equal("1403/07/30", Udf(typeof(JalaliUdfs), "J_ADDMONTH", "1403/06/31", 1.0, 1.0));
            Assert.Equal("1403/12/30", Udf(typeof(JalaliUdfs), "J_EOMONTH", "1403/12/05", 0.0, 1.0));
            Assert.Equal("35 سال و 3 ماه و 5 روز", Udf(typeof(JalaliUdfs), "J_DATEDIF", "1370/06/15", "1405/09/20", "YMD"));
            Assert.Equal("جمعه 12 مرداد 1403", Udf(typeof(ExcelTwinUdfs), "J_TEXT", "1403/05/12", "dddd d mmmm yyyy"));
            Assert.Equal(5.0, Convert.ToDouble(Udf(typeof(ExcelTwinUdfs), "J_NETWORKDAYS.INTL", "1405/09/14", "1405/09/20", 6.0)));
            Assert.Equal(45506.0, Convert.ToDouble(Udf(typeof(ExcelTwinUdfs), "J_DATEVALUE", "1403/05/12")));
            // A real false, not a text, shows that the gate let the call through.
            Assert.Equal(false, Udf(typeof(JalaliUdfs), "J_ISVALID", "1404/12/30"));
        }

        [Fact]
        public void CtrlShiftJ_writes_today_into_the_active_cell()
        {
            var app = NewExcel();
            app.Range("B2").Select();
            // No RunMacros follows, so the cell is written directly. The expected value is today's
            // Jalali date as slash text, built with the same FormatSlash call.
            Commands.InsertJalaliDate();
            var j = JalaliCalendar.FromGregorian(DateTime.Today);
            Assert.Equal(DateInput.FormatSlash(j.Year, j.Month, j.Day, true), app.Range("B2").Value2);
        }

        // the picker opens on the active cell's date (Mordad 1403); a day button, Clear or Cancel is pressed
        [Theory]
        [InlineData("۲۰", false, "1403/05/20", "1403/05/20", "General")]
        [InlineData("۱۲", true, 45506.0, 45506.0, "[$-fa-IR,16]yyyy/mm/dd;@")]
        [InlineData("پاک کردن", false, null, null, "General")]
        [InlineData("انصراف", false, "1403/05/12", null, "General")]
        public void CtrlShiftD_writes_the_picked_day_into_the_selection(string button, bool realDate, object a1, object b2, string format)
        {
            var app = NewExcel();
            app.Range("A1").Value2 = "1403/05/12";
            app.Range("A1:B2").Select();
            // The picker is modal, so Show blocks. This timer fires on the message loop the modal
            // form pumps, and it plays the user's part.
            var t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                // The timer may tick before the form is shown; it then returns and tries again on
                // the next tick.
                var f = Application.OpenForms.OfType<PersianDatePickerForm>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                // Stopping before the asserts and the click makes this a single pass, even if an
                // assert throws.
                t.Stop();
                // The header label must show the month of A1's date, which proves the picker
                // opened on the active cell.
                Assert.Contains(All(f), c => c is Label && c.Text == "مرداد ۱۴۰۳");
                // Choosing the "real" radio makes the picked day go in as a date serial with a
                // date format (45506 for day 12) instead of slash text.
                if (realDate) All(f).OfType<RadioButton>().Single(r => r.Name == "real").Checked = true;
                // Buttons are matched by their visible caption; the day captions use Persian
                // digits.
                All(f).OfType<Button>().First(b => b.Visible && b.Text == button).PerformClick();
            };
            t.Start();
            DatePickerLauncher.Show(false, new System.Drawing.Point(100, 100));
            t.Dispose();
            // The picker queues its write to the cells, so the write appears only after the queued
            // macros run.
            RunMacros();
            // Expected results: a day writes the same value to every cell of A1:B2; Clear empties
            // both cells; Cancel leaves A1's text and B2 empty.
            Assert.Equal(a1, app.Range("A1").Value2);
            Assert.Equal(b2, app.Range("B2").Value2);
            Assert.Equal(format, app.Range("B2").NumberFormat);
        }

        // 0: first use 15 days ago; 1: a copy that fails the seal, the other gone; 2: the clock set back 3 days
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void An_ended_trial_blocks_the_gated_functions_but_not_the_classic_ones(int kind)
        {
            var now = DateTime.UtcNow;
            using (new Saved())
            {
                // Kind 0 ends the trial by age: first use 15 days ago against a 14-day trial.
                if (kind == 0) { var r = Seal(now.AddDays(-15), now.AddHours(-1)); Record(r, r); }
                else if (kind == 1) Record("bm90IGEgcmVjb3Jk", null);
                else { var r = Seal(now.AddDays(-1), now.AddDays(3)); Record(r, r); }
                LicenseManager.Evaluate();
                Assert.Equal(LicenseStatus.TrialExpired, LicenseManager.Status);
                Assert.False(LicenseManager.IsPro);
                Assert.StartsWith("دورهٔ آزمایشی تمام شده است.", LicenseManager.StatusText);
                // Gated functions return the refusal text as their cell value rather than
                // throwing.
                Assert.Equal("نیاز به لایسنس TaldaLor", Udf(typeof(JalaliUdfs), "J_YEAR", "1403/05/12"));
                Assert.Equal("نیاز به لایسنس TaldaLor", Udf(typeof(ExcelTwinUdfs), "J_DATEVALUE", "1403/05/12"));
                var j = JalaliCalendar.FromGregorian(DateTime.Today);
                // J_TODAY from ClassicUdfs still computes, because classic functions are not
                // gated.
                Assert.Equal(DateInput.FormatSlash(j.Year, j.Month, j.Day, true), Udf(typeof(ClassicUdfs), "J_TODAY", 1.0));
            }
        }

        // a clock up to 2 days behind the last use is accepted; one remaining copy keeps the trial
        [Theory]
        [InlineData(-1, 1, true, 13)]
        [InlineData(-3, -3, false, 11)]
        public void A_running_trial_counts_from_its_first_use(int firstDays, int lastDays, bool registryCopy, int left)
        {
            var now = DateTime.UtcNow;
            using (new Saved())
            {
                // The first case puts first use 1 day and a minute ago and the last use a day
                // ahead, which is within the 2-day clock allowance; 14 − 1 leaves 13. The second
                // case leaves 14 − 3 = 11 with only the file copy.
                var r = Seal(now.AddDays(firstDays).AddMinutes(-1), now.AddDays(lastDays));
                Record(registryCopy ? r : null, r);
                LicenseManager.Evaluate();
                Assert.Equal(LicenseStatus.Trial, LicenseManager.Status);
                Assert.Equal(left, LicenseManager.TrialDaysLeft);
                // After Evaluate, the two copies match again, even when the registry copy was null
                // beforehand.
                Assert.Equal(LicenseManager.Reg("T"), File.ReadAllText(TrialFile));
            }
        }

        [Fact]
        public void Without_the_public_key_a_token_is_ignored_and_nothing_is_sent()
        {
            using (new Saved())
            using (var site = StartSite())
            {
                LicenseManager.SetReg("Key", "ABCDEFGH");
                // The token is a base64 JSON payload bound to this machine and key, followed by a
                // fixed signature part.
                LicenseManager.SetReg("Token", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"machine\":\"" + MachineId.Value + "\",\"key\":\"ABCDEFGH\",\"name\":\"Ali\",\"valid_until\":4102444800}")) + ".c2ln");
                LicenseManager.Evaluate();
                Assert.Equal(LicenseStatus.Trial, LicenseManager.Status);
                Assert.Null(LicenseManager.Customer);
                // Activate refuses with no_key before any network call, and CheckIn returns false.
                // The empty request log confirms that nothing reached the site.
                var ex = Assert.Throws<ServerException>(() => LicenseManager.Activate(" abcd efgh "));
                Assert.Equal("no_key", ex.Code);
                Assert.False(LicenseManager.CheckIn());
                Assert.Empty(site.Requests);
            }
        }

        [Fact]
        public void A_refused_deactivation_keeps_the_stored_key()
        {
            using (new Saved())
            using (var site = StartSite())
            {
                LicenseManager.SetReg("Key", "ABCDEFGH");
                LicenseManager.Evaluate();
                // The site refuses, so Deactivate throws, and the stored key must survive the
                // failed call.
                var ex = Assert.Throws<ServerException>(() => LicenseManager.Deactivate());
                Assert.Equal("not_activated", ex.Code);
                Assert.Equal("ABCDEFGH", LicenseManager.Reg("Key"));
                // The site logs each request as the method and path, two spaces, then the form
                // body.
                Assert.StartsWith("POST /wp-json/taldalor/v1/deactivate  key=ABCDEFGH&machine=" + MachineId.Value, site.Requests.Single());
            }
        }

        // a site without pretty permalinks answers 404 on /wp-json/, and the call goes again by rest_route
        [Theory]
        [InlineData(true, "POST /wp-json/taldalor/v1/activate")]
        [InlineData(false, "POST /wp-json/taldalor/v1/activate|POST /?rest_route=/taldalor/v1/activate")]
        public void ServerApi_turns_the_sites_refusal_into_its_code(bool pretty, string paths)
        {
            using (new Saved())
            using (var site = StartSite(null, pretty))
            {
                // The site answers invalid_key. ServerApi turns the refusal into a
                // ServerException, keeping the site's code and its message text.
                var ex = Assert.Throws<ServerException>(() => ServerApi.Call("activate", new Dictionary<string, string> { { "key", "X" } }));
                Assert.Equal("invalid_key", ex.Code);
                Assert.Contains("سایت آزمایشی", ex.Message);
                // Cutting each logged request at the double space leaves the method and path.
                // Without pretty permalinks, the /wp-json call gets a 404 and is retried once
                // through ?rest_route=.
                Assert.Equal(paths, string.Join("|", site.Requests.Select(r => r.Substring(0, r.IndexOf("  ", StringComparison.Ordinal)))));
            }
        }

        [Fact]
        public void Update_check_with_nothing_published_offers_nothing()
        {
            // The releases folder is a fresh random path that is never created, so the site has
            // nothing to publish.
            using (new Saved())
            using (var site = StartSite(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))))
            {
                Assert.Null(Updater.Check());
                // Exactly one GET is sent, and Check returns null.
                Assert.Equal("GET /wp-json/taldalor/v1/update", site.Requests.Single());
            }
        }

        [Fact]
        public void Update_check_refuses_an_unsigned_manifest()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Publishes a version 9.9 folder holding a build file but no signature for its
            // manifest.
            Directory.CreateDirectory(Path.Combine(dir, "9.9"));
            File.WriteAllText(Path.Combine(dir, "9.9", "TaldaLor.AddIn.dll"), "new build");
            try
            {
                using (new Saved())
                using (StartSite(dir))
                    Assert.Equal("bad_signature", Assert.Throws<ServerException>(() => Updater.Check()).Code);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ProGate_refuses_with_the_reason_when_not_pro()
        {
            var now = DateTime.UtcNow;
            string told = null;
            LicenseManager.Evaluate();
            // During the trial, Allow returns true without ever calling the callback, so told
            // stays null.
            Assert.True(ProGate.Allow(s => { told = s; return false; }));
            Assert.Null(told);
            using (new Saved())
            {
                // A first use 20 days ago ends the trial. Allow then passes the callback a message
                // that starts with the Blocked text and includes the current status text.
                var r = Seal(now.AddDays(-20), now); Record(r, r);
                LicenseManager.Evaluate();
                Assert.False(ProGate.Allow(s => { told = s; return false; }));
                Assert.StartsWith(LicenseManager.Blocked, told);
                Assert.Contains(LicenseManager.StatusText, told);
            }
        }
    }
}
