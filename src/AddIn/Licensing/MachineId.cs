/*
 * Derives a 20-character machine id from a SHA-256 hash of the Windows machine GUID and the system
 * volume serial, computed once per process. Value is the raw id used to bind tokens, trial seals
 * and server requests. Display groups it in fours with dashes for showing to users.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TaldaLor.AddIn.Licensing
{
    // stable for a machine across versions, users and reboots.
    static class MachineId
    {
        /// <summary>
        /// 32 symbols, so each one carries exactly 5 bits of the hash.
        /// </summary>
        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // no I / O / 0 / 1
        /// <summary>
        /// Filled on first read; the result is deterministic, so concurrent first reads compute the
        /// same id.
        /// </summary>
        static string cached;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeInformation(string root, StringBuilder name, int nameLen,
            out uint serial, out uint maxComp, out uint flags, StringBuilder fs, int fsLen);

        public static string Value
        {
            get { return cached ?? (cached = Compute()); }
        }

        /// <summary>
        /// For example, "ABCDEFGH…" becomes "ABCD-EFGH-…", giving five groups for 20 characters.
        /// </summary>
        public static string Display
        {
            get
            {
                var raw = Value;
                var b = new StringBuilder();
                for (int i = 0; i < raw.Length; i++)
                {
                    if (i > 0 && i % 4 == 0) b.Append('-');
                    b.Append(raw[i]);
                }
                return b.ToString();
            }
        }

        static string Compute()
        {
            string guid = "";
            // the 64-bit view first, then the 32-bit one, so hosts of either bitness get the same id
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var k = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                        guid = (k == null ? null : k.GetValue("MachineGuid")) as string ?? "";
                }
                catch { }
                // The first view that yields a non-empty GUID wins.
                if (guid.Length > 0) break;
            }

            string vol = "";
            try
            {
                var root = Path.GetPathRoot(Environment.SystemDirectory);
                uint sn, mc, fl;
                // The serial becomes 8 hex digits; on failure vol stays empty.
                if (GetVolumeInformation(root, null, 0, out sn, out mc, out fl, null, 0))
                    vol = sn.ToString("X8");
            }
            catch { }

            // The machine name is used only when both sources are missing.
            if (guid.Length == 0 && vol.Length == 0) guid = Environment.MachineName;

            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("TaldaLor|" + guid.ToUpperInvariant() + "|" + vol));

            var sb = new StringBuilder();
            int buffer = 0, bits = 0, bi = 0;
            // Base32 over the hash: 20 symbols of 5 bits use 100 bits from the first 13 bytes, and
            // bits shifted out of the top of the int are never read, since at most 12 pending bits
            // are masked.
            while (sb.Length < 20)
            {
                if (bits < 5) { buffer = (buffer << 8) | hash[bi++]; bits += 8; }
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
            return sb.ToString();
        }
    }
}
