/*
 * Turns the system proxy off and kills xray and sing-box processes, but only those whose
 * executable path matches the app's own copies. Every failure is swallowed so the caller carries
 * on.
 */
using System;
using System.Diagnostics;
using System.IO;
using TordaNia.Core.Vpn;

namespace TordaNia.Core
{
    /// <summary>
    /// Clears the system proxy and kills only the helper cores that run from our own paths.
    /// </summary>
    internal static class InstallCleanup
    {
        public static void ClearSystemProxy()
        {
            try { SystemProxy.Disable(); } catch { }
        }

        public static void KillHelperProcesses()
        {
            Kill("xray", AppPaths.XrayExe);
            Kill("sing-box", SingBoxProcess.ExePath);
        }

        private static void Kill(string name, string ourExe)
        {
            string normalized;
            // A path that can't be resolved ends the search, so no process of that name is
            // touched.
            try { normalized = Path.GetFullPath(ourExe); }
            catch { return; }

            try
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // Processes whose main module can't be read, or that exit mid-loop, throw
                        // here and are skipped; the path comparison ignores case.
                        if (!string.Equals(Path.GetFullPath(p.MainModule.FileName), normalized,
                                           StringComparison.OrdinalIgnoreCase)) continue;
                        p.Kill();
                        // Waits at most three seconds per process, then moves on whether or not it
                        // exited.
                        p.WaitForExit(3000);
                    }
                    catch { }
                    finally
                    {
                        try { p.Dispose(); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>Exit / auto-close: no orphan core after the window is gone.</summary>
        public static void OnAppExit()
        {
            ClearSystemProxy();
            KillHelperProcesses();
        }
    }
}
