/*
 * Verifies tokens signed by the server and returns their JSON payload, using an RSA public key
 * read once from an embedded resource. OpenToken splits a token at its first dot, and Open checks
 * the signature before parsing anything. Every failure comes back as null, which callers treat as
 * having no token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TaldaLor.AddIn.Licensing
{
    // Verification needs only the public key, embedded as a resource; tokens are
    // base64 payload "." base64 RSA PKCS#1 v1.5 signature over SHA-256.
    static class Signature
    {
        static string publicXml;
        /// <summary>
        /// Set before reading, so a failed load is never retried during the process.
        /// </summary>
        static bool loaded;

        // a missing resource or one without a modulus is null for good, never a crash
        public static string PublicKeyXml
        {
            get
            {
                if (loaded) return publicXml;
                loaded = true;
                try
                {
                    using (var s = typeof(Signature).Assembly.GetManifestResourceStream(
                        "TaldaLor.AddIn.License.public-key.xml"))
                    using (var rd = new StreamReader(s, Encoding.UTF8))
                    {
                        var v = rd.ReadToEnd().Trim();
                        // A <Modulus> element is required as the minimal sign of RSA key XML.
                        publicXml = v.Contains("<Modulus>") ? v : null;
                    }
                }
                catch { publicXml = null; }
                return publicXml;
            }
        }

        public static bool HasKey { get { return PublicKeyXml != null; } }

        public static Dictionary<string, object> Open(string payloadB64, string sigB64, string publicKeyXml = null)
        {
            try
            {
                // A key passed in takes precedence over the embedded one.
                var xml = publicKeyXml ?? PublicKeyXml;
                if (xml == null) return null;
                var payload = Convert.FromBase64String(payloadB64);
                var sig = Convert.FromBase64String(sigB64);
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(xml);
                    // The signature covers the raw payload bytes, so nothing is parsed until it
                    // verifies.
                    if (!rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
                }
                return ServerApi.Json.Deserialize<Dictionary<string, object>>(
                    new UTF8Encoding(false, false).GetString(payload));
            }
            catch { return null; }
        }

        public static Dictionary<string, object> OpenToken(string token, string publicKeyXml = null)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var dot = token.IndexOf('.');
            // For example, "abc.def" splits into "abc" and "def"; a leading dot is rejected, and
            // any further dots stay in the signature part, where base64 decoding fails and null
            // results.
            return dot <= 0 ? null : Open(token.Substring(0, dot), token.Substring(dot + 1), publicKeyXml);
        }
    }
}
