/*
 * Decides whether the add-in's full features are on, from a signed token and a trial record kept
 * under the current user's registry, and keeps the answer in one volatile flag. Evaluate is the
 * only place that recomputes status, details and that flag. Activate, Deactivate and CheckIn talk
 * to the server through ServerApi, store the key and token, then call Evaluate so the new values
 * take effect. Init runs Evaluate once and starts a delayed background check-in. A flip of the
 * flag queues a full recalculation, and every evaluation raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ExcelDna.Integration;

namespace TaldaLor.AddIn.Licensing
{
    static class LicenseManager
    {
        public const string Blocked = "نیاز به لایسنس TaldaLor";

        // fail open: the add-in counts as licensed until the first evaluation says otherwise
        static volatile bool pro = true;
        /// <summary>
        /// Serializes Evaluate, so the properties and the flag are written together even when the
        /// UI thread and the background thread evaluate at once.
        /// </summary>
        static readonly object gate = new object();
        public static bool IsPro { get { return pro; } }
        /// <summary>
        /// Trial only until the first Evaluate replaces it.
        /// </summary>
        public static LicenseStatus Status { get; private set; } = LicenseStatus.Trial;
        public static string Key { get; private set; }
        public static string Email { get; private set; }
        public static string Customer { get; private set; }
        public static DateTime? Expires { get; private set; }      // UTC, null = lifetime
        public static DateTime? ValidUntil { get; private set; }   // UTC — check-in due date
        public static int TrialDaysLeft { get; private set; }

        /// <summary>
        /// Raised after every Evaluate, on whichever thread evaluated and outside the lock;
        /// exceptions from handlers are swallowed.
        /// </summary>
        public static event Action Changed;

        public static void Init()
        {
            Evaluate();
            // A background thread, so it never keeps Excel alive; it waits 8 seconds before any
            // network work and swallows every error.
            new Thread(delegate ()
            {
                try { Thread.Sleep(8000); RefreshIfDue(); } catch { }
            }) { IsBackground = true, Name = "ST-License" }.Start();
        }

        public static void Evaluate()
        {
            lock (gate)
            {
                // Kept so a recalculation is queued only when the flag actually flips.
                var was = pro;
                // Clears every token-derived value first, so a missing or rejected token leaves
                // nothing from an earlier evaluation.
                Key = Reg("Key"); Email = Customer = null; Expires = ValidUntil = null;
                var v = Signature.OpenToken(Reg("Token"));
                var now = DateTime.UtcNow;
                // The token must name this machine and the stored key, so a token copied from
                // another machine, or one left behind after the key changed, falls through to the
                // trial logic.
                if (v != null && ServerApi.Str(v, "machine") == MachineId.Value && ServerApi.Str(v, "key") == Key)
                {
                    Email = ServerApi.Str(v, "email"); Customer = ServerApi.Str(v, "name");
                    long exp = ServerApi.Long(v, "expires"), until = ServerApi.Long(v, "valid_until");
                    // An expires of 0 or a missing one reads as a lifetime license.
                    Expires = exp > 0 ? FromUnix(exp) : (DateTime?)null;
                    // A missing valid_until reads as 0, giving the 1970 epoch, so the grace test
                    // below fails and the status becomes CheckInRequired.
                    ValidUntil = FromUnix(until);
                    // With OfflineGraceDays 7, a token whose check-in falls due on day 0 stays
                    // Licensed through day 7 and needs a check-in afterwards; a passed Expires
                    // counts as TrialExpired before that test.
                    if (Expires != null && Expires.Value < now) Status = LicenseStatus.TrialExpired;
                    else if (now <= ValidUntil.Value.AddDays(LicenseConfig.OfflineGraceDays)) Status = LicenseStatus.Licensed;
                    else Status = LicenseStatus.CheckInRequired;
                }
                else Status = LicenseStatus.TrialExpired;
                // Runs on every evaluation, licensed or not, so the trial record is refreshed each
                // time.
                TrialDaysLeft = Trial.DaysLeft();
                // Only TrialExpired falls back to Trial; CheckInRequired stays even while trial
                // days remain.
                if (Status == LicenseStatus.TrialExpired && TrialDaysLeft > 0) Status = LicenseStatus.Trial;
                pro = Status == LicenseStatus.Licensed || Status == LicenseStatus.Trial;
                if (was != pro) Recalculate();
            }
            // Copying the delegate first avoids a null call if the last handler unsubscribes in
            // between.
            try { var ev = Changed; if (ev != null) ev(); } catch { }
        }

        /// <summary>
        /// Fields sent with every server call: the key, the machine id, a readable machine and user
        /// label, and the add-in version.
        /// </summary>
        static Dictionary<string, string> Form(string key)
        {
            return new Dictionary<string, string>
            {
                { "key", key }, { "machine", MachineId.Value },
                { "name", Environment.MachineName + " / " + Environment.UserName },
                { "version", Updater.CurrentVersion.ToString() }
            };
        }

        // returns a status message (errors throw ServerException)
        public static string Activate(string key)
        {
            // For example, " abcd efgh " becomes "ABCDEFGH" before it is sent or stored.
            key = (key ?? "").Trim().ToUpperInvariant().Replace(" ", "");
            // Without the embedded public key no returned token could be verified, so this stops
            // before any network call.
            if (!Signature.HasKey)
                throw new ServerException("no_key", "کلید عمومی سایت داخل این نسخهٔ افزونه قرار نگرفته است (فایل License\\public-key.xml).");
            var r = ServerApi.Call("activate", Form(key));
            var token = ServerApi.Str(r, "token");
            var v = Signature.OpenToken(token);
            // Only the machine is checked here; Evaluate also requires the token's key to match
            // the stored one.
            if (v == null || ServerApi.Str(v, "machine") != MachineId.Value)
                throw new ServerException("bad_signature", "امضای پاسخ سایت معتبر نبود. کلید عمومی افزونه با کلید سایت یکی نیست.");
            // Both values must be stored before Evaluate, which reads them back from the registry.
            SetReg("Key", key); SetReg("Token", token);
            Evaluate();
            return ServerApi.Str(r, "message") ?? "لایسنس فعال شد.";
        }

        public static string Deactivate()
        {
            var msg = "لایسنس از این رایانه حذف شد.";
            // A failed server call throws before anything below runs, so the local license stays
            // in place.
            if (!string.IsNullOrEmpty(Key)) msg = ServerApi.Str(ServerApi.Call("deactivate", Form(Key)), "message") ?? msg;
            SetReg("Token", null); SetReg("Key", null);
            Evaluate();
            return msg;
        }

        /// <summary>
        /// Returns false only when there is nothing to check; network errors and other server codes
        /// propagate without Evaluate running, leaving the stored token untouched.
        /// </summary>
        public static bool CheckIn()
        {
            if (string.IsNullOrEmpty(Key) || !Signature.HasKey) return false;
            try
            {
                var token = ServerApi.Str(ServerApi.Call("check", Form(Key), 15000), "token");
                var v = Signature.OpenToken(token);
                // A reply token that fails verification or names another machine is ignored, and
                // the previous token is kept.
                if (v != null && ServerApi.Str(v, "machine") == MachineId.Value) SetReg("Token", token);
                LastServerMessage = null;
            }
            catch (ServerException ex) when (ex.Code == "revoked" || ex.Code == "expired" || ex.Code == "not_found" || ex.Code == "not_activated")
            {
                // Dropping the token on these codes sends the next Evaluate into the trial logic.
                SetReg("Token", null);
                LastServerMessage = ex.Message;
            }
            Evaluate();
            return true;
        }

        // set by the check-in's rejection message so the panel can explain
        public static string LastServerMessage { get; private set; }

        // background task: a quiet check-in when the token is over a week old
        // or its check-in is due within ten days
        public static void RefreshIfDue()
        {
            var v = Signature.OpenToken(Reg("Token"));
            if (v == null) return;
            var issued = FromUnix(ServerApi.Long(v, "issued"));
            var until = FromUnix(ServerApi.Long(v, "valid_until"));
            var now = DateTime.UtcNow;
            // For example, a token issued eight days ago, or one issued two days ago but due in
            // nine, triggers a check-in; a missing issued value reads as 1970 and is always due.
            if (now - issued > TimeSpan.FromDays(7) || until - now < TimeSpan.FromDays(10))
                try { CheckIn(); } catch { }
        }

        public static string StatusText
        {
            get
            {
                // The default branch covers TrialExpired.
                switch (Status)
                {
                    case LicenseStatus.Licensed:
                        // Shows the customer name when present, then either the expiry in the
                        // Jalali calendar or the lifetime-license text.
                        return "نسخهٔ حرفه‌ای فعال است" + (string.IsNullOrEmpty(Customer) ? "" : " — " + Customer)
                             + (Expires != null ? "\r\nاعتبار تا " + Draw(Expires.Value) : "\r\nلایسنس دائمی");
                    case LicenseStatus.Trial:
                        return "دورهٔ آزمایشی: " + UI.Draw.Fa(TrialDaysLeft) + " روز باقی مانده — همهٔ امکانات فعال است.";
                    case LicenseStatus.CheckInRequired:
                        return "لایسنس باید یک بار آنلاین بررسی شود. به اینترنت وصل شوید و «بررسی دوباره» را بزنید.";
                    default:
                        return (LastServerMessage != null ? LastServerMessage + "\r\n" : "")
                             + "دورهٔ آزمایشی تمام شده است. توابع کلاسیک و تقویم شمسی رایگان می‌مانند؛ برای بقیهٔ امکانات لایسنس تهیه کنید.";
                }
            }
        }

        static string Draw(DateTime utc)
        {
            // Converting to local time first means a UTC expiry near midnight may show as the next
            // local day.
            var d = Core.JalaliCalendar.FromGregorian(utc.ToLocalTime().Date);
            return UI.Draw.Fa(Core.DateInput.FormatSlash(d.Year, d.Month, d.Day, true));
        }

        // cell functions take effect on the very next recalculation
        static void Recalculate()
        {
            // Evaluate can run on a background thread, so the full recalculation is queued as a
            // macro for Excel to run; failures both in queueing and in recalculating are
            // swallowed.
            try { ExcelAsyncUtil.QueueAsMacro(delegate () { try { ((dynamic)ExcelDnaUtil.Application).CalculateFull(); } catch { } }); }
            catch { }
        }

        /// <summary>
        /// Seconds since the Unix epoch as UTC; 0 gives the epoch itself.
        /// </summary>
        internal static DateTime FromUnix(long s) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(s); }

        // per-user registry
        internal static string Reg(string name)
        {
            // A missing key, a missing value, a non-string value or any read error all give null.
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\TaldaLor\\License"))
                    return k == null ? null : k.GetValue(name) as string;
            }
            catch { return null; }
        }
        /// <summary>
        /// Creates the key when needed; a null value removes the name and does nothing if it is
        /// absent, while other registry errors propagate to the caller.
        /// </summary>
        internal static void SetReg(string name, string value)
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\TaldaLor\\License"))
            {
                if (value == null) k.DeleteValue(name, false);
                else k.SetValue(name, value);
            }
        }
    }
}
