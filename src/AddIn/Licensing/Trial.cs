/*
 * Counts the trial days left from a pair of first-seen and last-seen times, sealed with an HMAC
 * bound to the machine id and stored twice: as registry value T and as a file under local
 * application data. DaysLeft reads both copies, merges them, checks the clock against last-seen,
 * writes the merged pair back to both places and returns the days left. A copy whose seal fails
 * counts as absent, but its mere presence still marks the trial as used.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TaldaLor.AddIn.Licensing
{
    // A sealed record of the first and last seen dates, kept in the registry and in a local file.
    // Deleting one copy leaves the other; moving the clock back more than two days ends the trial.
    static class Trial
    {
        static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TaldaLor", "st.dat");
            }
        }

        // days left in the trial, never negative
        public static int DaysLeft()
        {
            var now = DateTime.UtcNow;

            var reg = Read(LicenseManager.Reg("T"));
            string body = null;
            // Any read error leaves body null, the same as a missing file.
            try { if (File.Exists(FilePath)) body = File.ReadAllText(FilePath); } catch { }
            var file = Read(body);
            // Based on raw presence, so text that fails the seal still counts as a trial having
            // existed.
            bool everTrialed = LicenseManager.Reg("T") != null || body != null;
            DateTime first, last;
            if (reg != null || file != null)
            {
                // The earliest first and the latest last are taken, so an older copy can never
                // lengthen the trial.
                first = Min(reg.HasValue ? (DateTime?)reg.Value.first : null, file.HasValue ? (DateTime?)file.Value.first : null);
                last = Max(reg.HasValue ? (DateTime?)reg.Value.last : null, file.HasValue ? (DateTime?)file.Value.last : null);
            }
            else
            {
                if (everTrialed) return 0; // deletion cannot restart the trial
                first = last = now;        // start
            }
            // With last at day 10 noon, now at day 8 noon is still accepted, and day 7 returns 0;
            // within the two days last is kept, not lowered.
            if (now < last.AddDays(-2)) return 0;              // clock moved back by >2d — expired
            if (now > last) last = now;                        // forward is always fine
            Write(first, last);                                // refresh both copies
            // With first at day 0 09:00 and now at day 3 08:00, 2.96 days floor to 2 used, leaving
            // 12 of 14; at day 14 09:00 the result is 0.
            int used = (int)Math.Floor((now - first).TotalDays);
            return Math.Max(0, LicenseConfig.TrialDays - used);
        }

        /// <summary>
        /// At least one argument must have a value, otherwise y.Value throws; DaysLeft calls these
        /// only when a copy exists.
        /// </summary>
        static DateTime Min(DateTime? x, DateTime? y) { return (x.HasValue && y.HasValue) ? (x.Value < y.Value ? x.Value : y.Value) : (x ?? y.Value); }
        static DateTime Max(DateTime? x, DateTime? y) { return (x.HasValue && y.HasValue) ? (x.Value > y.Value ? x.Value : y.Value) : (x ?? y.Value); }

        // keyed to the machine, so a copied record from another machine will not load
        static byte[] HmacKey { get { return Encoding.UTF8.GetBytes("ST-trial-v1|" + MachineId.Value); } }

        /// <summary>
        /// Produces base64 of "firstTicks|lastTicks|MAC", where the MAC is the base64 HMAC-SHA256
        /// of the first two fields.
        /// </summary>
        static string Seal(DateTime first, DateTime last)
        {
            var body = first.Ticks + "|" + last.Ticks;
            using (var h = new HMACSHA256(HmacKey))
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(body + "|"
                    + Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(body)))));
        }

        /// <summary>
        /// Null for empty text, bad base64, a wrong field count, a MAC mismatch or unparsable
        /// ticks.
        /// </summary>
        static System.Nullable<(System.DateTime first, System.DateTime last)> Read(string sealedText)
        {
            if (string.IsNullOrEmpty(sealedText)) return null;
            try
            {
                var parts = Encoding.UTF8.GetString(Convert.FromBase64String(sealedText.Trim())).Split('|');
                if (parts.Length != 3) return null;
                var body = parts[0] + "|" + parts[1];
                using (var h = new HMACSHA256(HmacKey))
                    if (Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(body))) != parts[2]) return null;
                return (new DateTime(long.Parse(parts[0]), DateTimeKind.Utc),
                        new DateTime(long.Parse(parts[1]), DateTimeKind.Utc));
            }
            catch { return null; }
        }

        /// <summary>
        /// Each copy is written on its own, so failing to write one never blocks the other.
        /// </summary>
        static void Write(DateTime first, DateTime last)
        {
            var v = Seal(first, last);
            try { LicenseManager.SetReg("T", v); } catch { }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, v);
            }
            catch { }
        }
    }
}
