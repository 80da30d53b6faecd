/*
 * Builds one deduplicated list of executables, sorted by display name, from registry uninstall
 * entries and Start Menu shortcuts. The registry is scanned first: both hives, each in its native
 * and WOW6432Node view. The all-users and current-user Start Menu folders follow. Every candidate
 * goes through Add, which keys entries by lowercased exe file name and keeps the first one seen,
 * so registry names win over shortcut names and machine entries over user entries. Errors are
 * swallowed at each level, so an unreadable key, folder or shortcut only drops its own entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using TordaNia.Core.Win32;

namespace TordaNia.Core.Vpn
{
    /// <summary>
    /// Быстрый список установленных программ для пикера правил пер-процесс.
    /// Без файлового диалога: показываем готовый список + поиск + ручной ввод exe.
    /// Источники:
    ///   1. HKLM/HKCU Uninstall → DisplayName + InstallLocation / DisplayIcon
    ///   2. Start Menu .lnk → TargetPath (если .exe)
    /// </summary>
    internal static class InstalledAppsEnumerator
    {
        public static List<InstalledApp> List()
        {
            // One entry per exe file name, so copies of foo.exe in two folders collapse into
            // whichever was found first.
            var byId = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);

            // LocalMachine comes first, so its display names take precedence for exes also listed
            // under CurrentUser.
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                TryScanUninstall(root, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", byId);
                TryScanUninstall(root, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", byId);
            }

            var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs");
            TryScanStartMenu(startMenu, byId);
            var userStartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
            TryScanStartMenu(userStartMenu, byId);

            return byId.Values
                .OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static void TryScanUninstall(RegistryKey hive, string path, Dictionary<string, InstalledApp> byId)
        {
            try
            {
                using var key = hive.OpenSubKey(path);
                // A missing uninstall key is skipped without error.
                if (key == null) return;
                foreach (var name in key.GetSubKeyNames())
                {
                    // Each subkey has its own try, so one broken entry does not stop the loop over
                    // the rest.
                    try
                    {
                        using var sub = key.OpenSubKey(name);
                        if (sub == null) continue;
                        var display = sub.GetValue("DisplayName") as string;
                        var loc = sub.GetValue("InstallLocation") as string;
                        var icon = sub.GetValue("DisplayIcon") as string;
                        if (string.IsNullOrWhiteSpace(display)) continue;

                        string exe = null;
                        if (!string.IsNullOrWhiteSpace(icon))
                        {
                            // DisplayIcon often carries an icon index, e.g.
                            // "\"C:\Apps\foo.exe\",0" splits to "\"C:\Apps\foo.exe\"" and trims to
                            // C:\Apps\foo.exe.
                            var cleaned = icon.Split(',')[0].Trim().Trim('"');
                            if (cleaned.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe = cleaned;
                        }
                        // InstallLocation is consulted only when DisplayIcon gave no .exe path.
                        if (exe == null && !string.IsNullOrWhiteSpace(loc) && Directory.Exists(loc))
                        {
                            // Берём exe с самым коротким путём из InstallLocation.
                            exe = Directory.GetFiles(loc, "*.exe", SearchOption.TopDirectoryOnly)
                                .OrderBy(f => f.Length).FirstOrDefault();
                        }
                        // If DisplayIcon named an exe that no longer exists, the entry is dropped
                        // here without trying InstallLocation.
                        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) continue;
                        Add(byId, display.Trim(), exe);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void TryScanStartMenu(string dir, Dictionary<string, InstalledApp> byId)
        {
            if (!Directory.Exists(dir)) return;
            try
            {
                // With AllDirectories, an inaccessible subfolder makes GetFiles throw, and the
                // outer catch then skips this whole Start Menu tree.
                var files = Directory.GetFiles(dir, "*.lnk", SearchOption.AllDirectories);
                foreach (var lnk in files)
                {
                    try
                    {
                        var target = ResolveShortcut(lnk);
                        if (string.IsNullOrEmpty(target)) continue;
                        if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!File.Exists(target)) continue;
                        // The shortcut's own file name becomes the display name, e.g. "Foo
                        // Browser.lnk" gives "Foo Browser".
                        var display = Path.GetFileNameWithoutExtension(lnk);
                        Add(byId, display, target);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void Add(Dictionary<string, InstalledApp> byId, string display, string exe)
        {
            // E.g. "C:\Program Files\Foo\Foo.EXE" gives processName "Foo.EXE" and id "foo.exe".
            var processName = Path.GetFileName(exe);
            if (string.IsNullOrEmpty(processName)) return;
            var id = processName.ToLowerInvariant();
            if (byId.ContainsKey(id)) return;  // не перезаписываем — Display первого более надёжен

            // фильтр: игнорим чисто-системные/служебные (иначе список забьётся
            // setup-помощниками, uninstall-помощниками и т.п.)
            if (id == "msiexec.exe" || id == "uninstall.exe" || id == "unins000.exe") return;

            // ProcessName keeps the original casing, while Id is the lowercased form used as the
            // dictionary key.
            byId[id] = new InstalledApp
            {
                Id = id,
                DisplayName = display,
                ProcessName = processName,
                ExePath = exe,
            };
        }

        /// <summary>Через WScript.Shell — достаём TargetPath, пример: "C:\Program Files\Foo\foo.exe"</summary>
        private static string ResolveShortcut(string lnkPath)
        {
            // Any COM failure returns null, and the caller then skips the shortcut.
            try
            {
                // Late-bound COM: if the ProgID is not registered, null is returned. A new shell
                // object is created for every shortcut.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return null;
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic sc = shell.CreateShortcut(lnkPath);
                var target = sc.TargetPath as string;
                // Shortcuts with no file target give an empty TargetPath, which becomes null here.
                return string.IsNullOrWhiteSpace(target) ? null : target.Trim();
            }
            catch { return null; }
        }
    }
}
