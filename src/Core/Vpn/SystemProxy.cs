/*
 * Turns the current user's system proxy on or off by writing the Internet Settings registry
 * values, then tells WinINet to reload them.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TordaNia.Core.Vpn
{
    internal static class SystemProxy
    {
        [DllImport("wininet.dll", SetLastError = true)]
        static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        const int INTERNET_OPTION_REFRESH = 37;

        /// <summary>
        /// Throws when the key cannot be opened. The override list routes loopback, 10.* and
        /// 192.168.* addresses and dotless local names around the proxy.
        /// </summary>
        public static void Enable(string proxyServer)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
            {
                if (key == null) throw new Exception("Internet Settings недоступны");
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", proxyServer);
                key.SetValue("ProxyOverride", "localhost;127.*;10.*;192.168.*;<local>");
            }
            Notify();
        }

        /// <summary>
        /// Clears only ProxyEnable, leaving ProxyServer and ProxyOverride in place, and swallows
        /// every error.
        /// </summary>
        public static void Disable()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
                {
                    if (key == null) return;
                    key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                }
                Notify();
            }
            catch { }
        }

        /// <summary>
        /// Settings-changed followed by refresh makes running WinINet clients pick up the new
        /// registry values; both return values are ignored.
        /// </summary>
        static void Notify()
        {
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
    }
}
