/*
 * Per-user calendar settings: the hover icon and Thursday as a day off. Each is a "0"/"1" string
 * under HKCU\Software\TaldaLor, the key where Updater keeps its settings; a missing value, or any
 * read error, reads as false, and a failed write is ignored.
 */
using Microsoft.Win32;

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

        static bool Get(string name)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey("Software\\TaldaLor"))
                    return k != null && (k.GetValue(name) as string) == "1";
            }
            catch { return false; }
        }

        static void Set(string name, bool value)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey("Software\\TaldaLor"))
                    k.SetValue(name, value ? "1" : "0");
            }
            catch { }
        }
    }
}
