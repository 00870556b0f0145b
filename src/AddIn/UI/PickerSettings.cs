/*
 * Per-user calendar settings: the hover icon and Thursday as a day off. Each is a "0"/"1" string
 * under HKCU\Software\TaldaLor, kept through Updater's own settings access; a missing value, or
 * any read error, reads as false, and a failed write is ignored.
 */
using TaldaLor.AddIn.Licensing;

namespace TaldaLor.AddIn.UI
{
    internal static class PickerSettings
    {
        public static bool HoverIcon
        {
            get { return Get("HoverIcon"); }
            set { Set("HoverIcon", value); }
        }

        public static bool ThursdayOff
        {
            get { return Get("ThursdayOff"); }
            set { Set("ThursdayOff", value); }
        }

        static bool Get(string name) { return Updater.Reg(name) == "1"; }

        static void Set(string name, bool value)
        {
            try { Updater.SetReg(name, value ? "1" : "0"); }
            catch { }
        }
    }
}
