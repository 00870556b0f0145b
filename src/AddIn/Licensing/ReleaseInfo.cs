/*
 * Holds a release's version, date, notes, URL, SHA-256 text and size.
 */
using System;

namespace TaldaLor.AddIn.Licensing
{
    sealed class ReleaseInfo
    {
        public Version Version;
        public string Date, Notes, Url, Sha256;
        public long Size;
    }
}
