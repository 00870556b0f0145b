/*
 * Holds the license constants and the HTTP client for the site's REST endpoints. Call posts a form
 * under LicenseConfig.Server, retries the query-string route on a 404, parses the JSON reply and
 * turns any reply without a true ok into a ServerException carrying the server's code and message.
 * Transport failures surface as WebException. Str and Long read loosely typed JSON values, and
 * NetworkMessage turns either kind of failure into Persian text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace TaldaLor.AddIn.Licensing
{
    static class LicenseConfig
    {
        public const string SiteUrl = "https://license-site.example";
        public const string BuyUrl = SiteUrl + "/?taldalor=buy";
        public const int TrialDays = 14;
        public const int OfflineGraceDays = 7;
        public const string RegPath = "Software\\TaldaLor";
        /// <summary>
        /// A Server string value under RegPath overrides SiteUrl only if it starts with http;
        /// trailing slashes are trimmed so the endpoint paths join cleanly, and any error falls
        /// back to SiteUrl.
        /// </summary>
        public static string Server
        {
            get
            {
                try
                {
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath))
                    {
                        var s = k == null ? null : k.GetValue("Server") as string;
                        if (s != null && s.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            return s.TrimEnd('/');
                    }
                }
                catch { }
                return SiteUrl;
            }
        }
    }

    /// <summary>
    /// Code is the machine-readable reason that CheckIn branches on; the message is the text shown
    /// to the user.
    /// </summary>
    sealed class ServerException : Exception
    {
        public string Code { get; private set; }
        public ServerException(string code, string message) : base(message) { Code = code; }
    }

    // pretty permalink first, ?rest_route fallback when the site answers 404
    static class ServerApi
    {
        /// <summary>
        /// Shared with Signature for parsing token payloads.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        static ServerApi()
        {
            // Adds TLS 1.2 to the enabled protocols without removing the others, once per process.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        public static Dictionary<string, object> Call(string endpoint, IDictionary<string, string> form = null, int timeoutMs = 20000)
        {
            string body;
            try
            {
                body = Send(LicenseConfig.Server + "/wp-json/taldalor/v1/" + endpoint, form, timeoutMs);
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                // Only a 404 triggers this second route; any other failure here, or from the
                // second route, propagates.
                body = Send(LicenseConfig.Server + "/?rest_route=/taldalor/v1/" + endpoint, form, timeoutMs);
            }

            Dictionary<string, object> data;
            try { data = Json.Deserialize<Dictionary<string, object>>(body); }
            catch { throw new ServerException("bad_response", "پاسخ سایت قابل خواندن نبود. بعداً دوباره امتحان کنید."); }
            if (data == null) throw new ServerException("bad_response", "پاسخ خالی از سایت.");

            object ok;
            // ok must be a JSON boolean true; a string "true" or the number 1 is treated as
            // failure.
            if (!(data.TryGetValue("ok", out ok) && ok is bool && (bool)ok))
                throw new ServerException(Str(data, "code") ?? "error", Str(data, "message") ?? "خطای نامشخص از سایت.");
            return data;
        }

        /// <summary>
        /// Sends a POST with a URL-encoded form when one is given, otherwise a GET; both timeouts
        /// use the same limit.
        /// </summary>
        static string Send(string url, IDictionary<string, string> form, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "TaldaLor-Excel/" + Updater.CurrentVersion;
            req.Headers["Cache-Control"] = "no-cache";

            if (form != null)
            {
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                var sb = new StringBuilder();
                foreach (var kv in form)
                {
                    if (sb.Length > 0) sb.Append('&');
                    // A null value is sent as an empty string.
                    sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
                }
                var bytes = Encoding.UTF8.GetBytes(sb.ToString());
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }

            // GetResponse throws WebException for non-success statuses, so an error reply arrives
            // as WebException rather than ServerException.
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public static string Str(IDictionary<string, object> d, string k)
        {
            // Null for a missing key or a null value; numbers are converted with the invariant
            // culture.
            object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        public static long Long(IDictionary<string, object> d, string k)
        {
            // Gives 0 for a missing or non-integer value, so "1.5" reads as 0.
            long n; return long.TryParse(Str(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        public static string NetworkMessage(Exception ex)
        {
            var se = ex as ServerException;
            return se != null ? se.Message : "اتصال به سایت برقرار نشد. اینترنت (و VPN/پراکسی) را بررسی کنید و دوباره امتحان کنید.\r\n(" + ex.Message + ")";
        }
    }
}
