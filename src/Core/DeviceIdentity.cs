/*
 * Builds the device headers sent with subscription requests and keeps a persistent hardware id. A
 * stored file value of at least 8 characters is reused; otherwise the Windows MachineGuid, or a
 * fresh GUID, is saved and returned. Errors reading the machine name, OS version, file or registry
 * fall back to defaults instead of throwing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace TordaNia.Core
{
    internal static class DeviceIdentity
    {
        public static string Os
        {
            get { return "Windows"; }
        }

        public static string ModelLabel
        {
            get
            {
                try
                {
                    // An empty or whitespace machine name falls through to "PC".
                    var m = (Environment.MachineName ?? "").Trim();
                    if (m.Length > 0) return m;
                }
                catch { }

                return "PC";
            }
        }

        public static string OsVersion
        {
            get
            {
                try { return Environment.OSVersion.Version.ToString(); }
                catch { return ""; }
            }
        }

        public static Dictionary<string, string> SubscriptionHeaders()
        {
            // Header names compare case-insensitively, so setting "x-ver-os" later would replace
            // the entry rather than add a second one.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "X-Hwid", GetOrCreateHwid() },
                { "X-Device-Os", Os },
                { "X-Device-Model", ModelLabel },
                { "X-App-Version", AppConfig.AppVersion },
            };

            // X-Ver-Os is left out entirely when the OS version can't be read.
            var ver = OsVersion;
            if (!string.IsNullOrEmpty(ver))
                headers["X-Ver-Os"] = ver;

            return headers;
        }

        public static string GetOrCreateHwid()
        {
            try
            {
                if (System.IO.File.Exists(AppPaths.HwidFile))
                {
                    var existing = System.IO.File.ReadAllText(AppPaths.HwidFile).Trim();
                    // Shorter contents count as invalid, and a new id is derived and written.
                    if (existing.Length >= 8)
                        return existing;
                }
            }
            catch { }

            var mid = ReadMachineGuid();
            // The "N" format gives 32 hex digits without dashes.
            var id = string.IsNullOrWhiteSpace(mid) ? Guid.NewGuid().ToString("N") : mid;

            // If the write fails the id is still returned. A later call may then produce a
            // different one when there is no MachineGuid.
            try { System.IO.File.WriteAllText(AppPaths.HwidFile, id); }
            catch { }

            return id;
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key == null) return null;
                    var raw = key.GetValue("MachineGuid") as string;
                    return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
                }
            }
            catch { return null; }
        }
    }
}
