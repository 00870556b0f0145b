/*
 * Stand-in for the add-in's web site (the WordPress plugin behind LicenseConfig.SiteUrl): a plain
 * HttpListener on 127.0.0.1 that answers the routes ServerApi calls, at
 * /wp-json/taldalor/v1/<endpoint> and at the fallback /?rest_route=/taldalor/v1/<endpoint>.
 * - POST activate, check, deactivate: always a refusal, {"ok":false,"code":...,"message":...}
 *   with HTTP 200, as this stand-in holds no licences and no signing key.
 * - GET update: {"ok":false,"code":"none"} while the releases folder holds no release; otherwise
 *   {"ok":true,"manifest":<base64 JSON>} for the newest release, with no "sig": nothing is signed
 *   here, so the add-in refuses the release.
 * - GET /releases/<version>/<file>: the release file itself.
 * A release is a folder <releases>/<version> (e.g. 1.2.0) holding the add-in file, offered for
 * both x64 and x86, and optionally notes.txt. Every request is printed. On start it writes
 * HKCU\Software\TaldaLor\Server = its URL, so the add-in of the same user talks to it.
 * Usage: mono SiteServer.exe [--port N] [--releases DIR] [--no-pretty]
 * (--no-pretty answers 404 on /wp-json/, as a site without pretty permalinks does.)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SiteServer
{
    public sealed class Site : IDisposable
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly HttpListener listener = new HttpListener();
        readonly string releases;
        readonly bool pretty;

        public string Url { get; }
        /// <summary>One line per request: method, path and query, then the form when one was posted.</summary>
        public List<string> Requests { get; } = new List<string>();
        public Action<string> Log = Console.WriteLine;

        /// <summary>port 0 takes a free one.</summary>
        public Site(int port = 0, string releasesDir = null, bool prettyPermalinks = true)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            }
            Url = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            releases = releasesDir;
            pretty = prettyPermalinks;
            listener.Prefixes.Add(Url + "/");
        }

        public Site Start()
        {
            listener.Start();
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\TaldaLor"))
                k.SetValue("Server", Url);
            new Thread(Loop) { IsBackground = true, Name = "SiteServer" }.Start();
            return this;
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch { }
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; }
                try { Handle(c); }
                catch (Exception ex) { Log("error: " + ex.Message); try { c.Response.Abort(); } catch { } }
            }
        }

        void Handle(HttpListenerContext c)
        {
            var req = c.Request;
            string body = "";
            if (req.HasEntityBody)
                using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            string line = req.HttpMethod + " " + req.Url.PathAndQuery + (body.Length > 0 ? "  " + body : "");
            lock (Requests) Requests.Add(line);
            Log(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + line);

            string path = req.Url.AbsolutePath, route = null;
            const string rest = "/wp-json/taldalor/v1/";
            if (path.StartsWith("/wp-json/", StringComparison.Ordinal))
            {
                if (pretty && path.StartsWith(rest, StringComparison.Ordinal)) route = path.Substring(rest.Length);
            }
            else if (path == "/" && req.QueryString["rest_route"] is string rr && rr.StartsWith("/taldalor/v1/", StringComparison.Ordinal))
                route = rr.Substring("/taldalor/v1/".Length);
            else if (path.StartsWith("/releases/", StringComparison.Ordinal) && req.HttpMethod == "GET")
            { SendFile(c, path.Substring("/releases/".Length)); return; }

            var post = req.HttpMethod == "POST";
            switch (route)
            {
                case "activate" when post:
                    Reply(c, 200, Refusal("invalid_key", "این کلید در سایت ثبت نشده است. (سایت آزمایشی هیچ لایسنسی صادر نمی‌کند.)")); break;
                case "check" when post:
                    Reply(c, 200, Refusal("not_found", "لایسنسی برای این کلید پیدا نشد.")); break;
                case "deactivate" when post:
                    Reply(c, 200, Refusal("not_activated", "این کلید روی این رایانه فعال نبود.")); break;
                case "update" when !post:
                    Reply(c, 200, Update()); break;
                default:
                    // This 404 body holds only code and message. WordPress also adds a data object
                    // carrying the status.
                    Reply(c, 404, new Dictionary<string, object> { { "code", "rest_no_route" }, { "message", "No route was found matching the URL and request method." } }); break;
            }
        }

        static Dictionary<string, object> Refusal(string code, string message)
        {
            return new Dictionary<string, object> { { "ok", false }, { "code", code }, { "message", message } };
        }

        /// <summary>The newest release folder whose name is a version and which holds a file other than notes.txt.</summary>
        (Version version, string dir, string file)? Newest()
        {
            if (string.IsNullOrEmpty(releases) || !Directory.Exists(releases)) return null;
            var found = Directory.GetDirectories(releases)
                .Select(d => (v: Version.TryParse(Path.GetFileName(d), out var v) ? v : null, d,
                              f: Directory.GetFiles(d).Where(f => !Path.GetFileName(f).Equals("notes.txt", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault()))
                .Where(x => x.v != null && x.f != null)
                .OrderByDescending(x => x.v).FirstOrDefault();
            return found.v == null ? ((Version, string, string)?)null : (found.v, found.d, found.f);
        }

        Dictionary<string, object> Update()
        {
            var rel = Newest();
            if (rel == null) return Refusal("none", "نسخهٔ تازه‌ای منتشر نشده است.");
            var (version, dir, file) = rel.Value;
            string sha;
            using (var h = SHA256.Create()) using (var fs = File.OpenRead(file))
                sha = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            var entry = new Dictionary<string, object>
            {
                { "url", Url + "/releases/" + Uri.EscapeDataString(Path.GetFileName(dir)) + "/" + Uri.EscapeDataString(Path.GetFileName(file)) },
                { "sha256", sha }, { "size", new FileInfo(file).Length }
            };
            var notes = Path.Combine(dir, "notes.txt");
            var manifest = new Dictionary<string, object>
            {
                { "version", version.ToString() },
                { "date", Directory.GetLastWriteTimeUtc(dir).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                { "notes", File.Exists(notes) ? File.ReadAllText(notes, Encoding.UTF8) : "" },
                { "files", new Dictionary<string, object> { { "x64", entry }, { "x86", entry } } }
            };
            // no "sig": this stand-in has no signing key
            return new Dictionary<string, object>
            {
                { "ok", true }, { "manifest", Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(manifest))) }
            };
        }

        void SendFile(HttpListenerContext c, string rel)
        {
            var parts = rel.Split('/');
            string file = null;
            if (parts.Length == 2 && !string.IsNullOrEmpty(releases))
            {
                var cand = Path.Combine(releases, Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1]));
                if (Path.GetFileName(cand) == Uri.UnescapeDataString(parts[1]) && File.Exists(cand)) file = cand;
            }
            if (file == null) { Reply(c, 404, Refusal("not_found", "not found")); return; }
            var bytes = File.ReadAllBytes(file);
            c.Response.StatusCode = 200;
            c.Response.ContentType = "application/octet-stream";
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }

        static void Reply(HttpListenerContext c, int status, object data)
        {
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(data));
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            int port = 0; string dir = null; bool pretty = true;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--releases" && i + 1 < args.Length) dir = Path.GetFullPath(args[++i]);
                else if (args[i] == "--no-pretty") pretty = false;
                else { Console.Error.WriteLine("usage: SiteServer.exe [--port N] [--releases DIR] [--no-pretty]"); return 2; }
            }
            using (var site = new Site(port, dir, pretty).Start())
            {
                Console.WriteLine("SiteServer listening on " + site.Url + "/ (HKCU\\Software\\TaldaLor\\Server set)"
                    + (dir != null ? ", releases from " + dir : ", no releases folder"));
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
