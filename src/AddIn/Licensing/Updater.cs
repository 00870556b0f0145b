/*
 * Keeps the add-in's .xll up to date. Init runs at startup: it clears leftovers from an earlier
 * swap, then on a background thread asks the server for a signed release manifest at most every 20
 * hours. If that release is newer and not skipped, it queues an offer dialog on Excel's thread.
 * Install, called separately, streams the file next to the .xll, checks its SHA-256 against the
 * manifest, renames the running .xll to a free .oldN name and moves the download into its place.
 * Check times and the skip and auto-check settings are strings in one per-user registry key, read
 * by Reg and written by SetReg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using ExcelDna.Integration;
using TaldaLor.AddIn.UI;

namespace TaldaLor.AddIn.Licensing
{
    internal static class Updater
    {
        /// <summary>
        /// Compared in Init with the release version after Normalize, and sent in the download's
        /// User-Agent.
        /// </summary>
        public static Version CurrentVersion
        {
            get { return typeof(Updater).Assembly.GetName().Version; }
        }

        public static string XllPath
        {
            get { return ExcelDnaUtil.XllPath; }
        }

        // Once per session at startup, in a background thread so
        // Excel open never waits on the network.
        public static void Init()
        {
            CleanupOld();
            // The catch swallows every failure here, including server errors or a bad signature
            // thrown by Check, so startup never sees them; IsBackground keeps this thread from
            // holding Excel open at exit.
            var t = new Thread(delegate()
            {
                try
                {
                    Thread.Sleep(20000); // let Excel settle first
                    if (!DueForAutoCheck()) return;
                    var rel = Check();
                    // The stamp is written even when Check returns null, so a check with nothing
                    // to offer still waits another 20 hours; if Check throws, the stamp is skipped
                    // and the check runs again next session.
                    Stamp();
                    if (rel != null && rel.Version > CurrentVersion
                        && Reg(SkipValue) != rel.Version.ToString())
                        ExcelAsyncUtil.QueueAsMacro(delegate { UpdateDialog.Offer(rel, true); });
                }
                catch { }
            });
            t.IsBackground = true;
            t.Name = "ST-Update";
            t.Start();
        }

        private const string LastCheckValue = "UpdateLastCheck";
        private const string SkipValue = "UpdateSkip";

        /// <summary>
        /// A missing or unparseable stamp counts as due. Example: a stamp 21 hours old is due; one
        /// 19 hours old is not.
        /// </summary>
        private static bool DueForAutoCheck()
        {
            if (Reg("AutoUpdate") == "0") return false; // user disabled the check
            long last;
            return !long.TryParse(Reg(LastCheckValue), out last)
                || (DateTime.UtcNow - new DateTime(last, DateTimeKind.Utc)) > TimeSpan.FromHours(20);
        }

        private static void Stamp()
        {
            try { SetReg(LastCheckValue, DateTime.UtcNow.Ticks.ToString()); } catch { }
        }

        public static void Skip(Version v)
        {
            try { SetReg(SkipValue, v.ToString()); } catch { }
        }

        // Returns the latest release info for this process's bitness;
        // null when there is none or nothing suitable is available.
        public static ReleaseInfo Check()
        {
            Dictionary<string, object> r;
            // The "none" error code means no release is published; any other server error
            // propagates to the caller.
            try { r = ServerApi.Call("update", null, 20000); }
            catch (ServerException ex) when (ex.Code == "none") { return null; }

            var manifest = Signature.Open(ServerApi.Str(r, "manifest"), ServerApi.Str(r, "sig"), null);
            if (manifest == null)
                throw new ServerException("bad_signature", "امضای اطلاعات نسخهٔ جدید معتبر نیست؛ به\u200Cروزرسانی انجام نشد.");

            Version v;
            // Picks the file entry for the running process's bitness, "x64" or "x86"; a missing
            // version, files map or entry yields null.
            if (!Version.TryParse(ServerApi.Str(manifest, "version"), out v)) return null;
            var files = manifest.TryGetValue("files", out var fo) ? fo as Dictionary<string, object> : null;
            var fileSpec = (files != null && files.TryGetValue(Environment.Is64BitProcess ? "x64" : "x86", out var fs))
                ? fs as Dictionary<string, object> : null;
            if (fileSpec == null) return null;

            return new ReleaseInfo
            {
                Version = Normalize(v),
                Date = ServerApi.Str(manifest, "date"),
                Notes = ServerApi.Str(manifest, "notes") ?? "",
                Url = ServerApi.Str(fileSpec, "url"),
                Sha256 = (ServerApi.Str(fileSpec, "sha256") ?? "").ToLowerInvariant(),
                Size = ServerApi.Long(fileSpec, "size")
            };
        }

        private static Version Normalize(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }

        // Downloads the release into the add-in folder and swaps it in (keeping the
        // old copy for cleanup). Caller must restart Excel afterwards.
        public static void Install(ReleaseInfo rel, Action<int> progress)
        {
            var xll = XllPath;
            var dir = Path.GetDirectoryName(xll);
            var tmp = xll + ".download";
            try { File.Delete(tmp); } catch { }

            var req = (HttpWebRequest)WebRequest.Create(rel.Url);
            req.UserAgent = "TaldaLor-Excel/" + CurrentVersion;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var src = resp.GetResponseStream())
            using (var dst = File.Create(tmp))
            {
                // Progress uses Content-Length, else the manifest size; if neither is positive, no
                // progress is reported. It is capped at 99 until the swap succeeds. Example: 40960
                // of 81920 bytes gives 50.
                long total = resp.ContentLength > 0 ? resp.ContentLength : rel.Size;
                long done = 0;
                var buf = new byte[81920];
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    dst.Write(buf, 0, n);
                    done += n;
                    if (total > 0 && progress != null) progress((int)Math.Min(99, done * 100 / total));
                }
            }

            string hash;
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(tmp))
                hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            // Both sides are lowercase hex; an empty manifest hash never matches, so the download
            // is discarded.
            if (hash != rel.Sha256)
            {
                try { File.Delete(tmp); } catch { }
                throw new InvalidOperationException("فایل دانلودشده با فایل منتشرشده یکی نیست (ممکن است ناقص دانلود شده باشد). دوباره امتحان کنید.");
            }

            // Move the running .xll aside. Windows lets a loaded DLL be *renamed*
            // even while it is in use (only deleting/overwriting is blocked).
            string old = null;
            // Tries .old1 to .old49 and skips names that cannot be deleted; if none frees up, old
            // stays null and the Move below throws into its catch.
            for (int i = 1; i < 50 && old == null; i++)
            {
                string cand = xll + ".old" + i;
                if (File.Exists(cand))
                {
                    try { File.Delete(cand); } catch { continue; }
                }
                old = cand;
            }
            try { File.Move(xll, old); }
            catch (Exception ex)
            {
                try { File.Delete(tmp); } catch { }
                throw new InvalidOperationException("فایل افزونه قابل جایگزینی نبود (" + ex.Message + "). نصاب نسخهٔ جدید را از سایت دانلود و اجرا کنید.");
            }
            // If the new file cannot be moved in, the old one is renamed back so an .xll still
            // sits at the original path.
            try { File.Move(tmp, xll); }
            catch
            {
                try { File.Move(old, xll); } catch { }
                throw;
            }

            if (progress != null) progress(100);
            try { SetReg("InstalledVersion", rel.Version.ToString()); } catch { }
        }

        // Best-effort removal of leftovers from an earlier update.
        private static void CleanupOld()
        {
            try
            {
                var dir = Path.GetDirectoryName(XllPath);
                var baseName = Path.GetFileName(XllPath);
                // Runs before the update thread starts; after a restart the renamed copies are no
                // longer loaded and can be deleted.
                foreach (var f in Directory.GetFiles(dir, baseName + ".old*"))
                    try { File.Delete(f); } catch { }
                foreach (var f in Directory.GetFiles(dir, baseName + ".download"))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns null for a missing key, a missing value or any read error, so callers treat all
        /// three as not set.
        /// </summary>
        internal static string Reg(string name)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\TaldaLor"))
                    return k == null ? null : (k.GetValue(name) == null ? null : k.GetValue(name).ToString());
            }
            catch { return null; }
        }

        /// <summary>
        /// Throws on failure; every caller wraps it in try/catch.
        /// </summary>
        internal static void SetReg(string name, string value)
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\TaldaLor"))
                k.SetValue(name, value);
        }

        public static bool AutoCheck
        {
            // An absent value counts as enabled; only "0" disables the check.
            get { return Reg("AutoUpdate") != "0"; }
            set { try { SetReg("AutoUpdate", value ? "1" : "0"); } catch { } }
        }
    }
}
