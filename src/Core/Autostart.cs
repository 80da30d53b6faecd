/*
 * Turns the app's per-user start-at-logon entry on and off and reports whether it is set. It does
 * this by reading and writing one named value under the current user's Run registry key.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace TordaNia.Core
{
    /// <summary>
    /// "Запускать при входе в Windows" — HKCU Run key entry that launches the exe with --minimized.
    /// </summary>
    internal static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "VPN Ducks";

        public static bool IsEnabled
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, false))
                    {
                        // Only a non-blank string value counts as enabled; a missing key, a
                        // missing value or a value of another registry type reads as false.
                        return k != null && !string.IsNullOrWhiteSpace(k.GetValue(ValueName) as string);
                    }
                }
                catch { return false; }
            }
        }

        public static void SetEnabled(bool enabled, string exePath)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)
                                   ?? Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (k == null) return;
                if (enabled)
                {
                    if (string.IsNullOrWhiteSpace(exePath)) return;
                    // The path is quoted so one with spaces stays a single argument, e.g.
                    // C:\Apps\Duck.exe becomes "C:\Apps\Duck.exe" --minimized.
                    k.SetValue(ValueName, "\"" + exePath + "\" --minimized");
                }
                else
                {
                    try { k.DeleteValue(ValueName, false); } catch { }
                }
            }
        }
    }
}
