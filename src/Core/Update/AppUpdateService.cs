/*
 * Checks the server for a new app build and installs it. CheckAsync maps the server dictionary
 * into AppUpdateInfo with defaults. When the app folder is writable, InstallAsync first downloads
 * and extracts a zip. It then starts a hidden cmd script that waits for this process to exit,
 * copies the files over the app folder and relaunches the app. Any failure there other than
 * cancellation falls back to downloading the setup executable and running it silently. Both
 * download URLs come from the one installer URL by swapping the .exe and .zip extensions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TordaNia.Core.Api;

namespace TordaNia.Core.Update
{
    internal sealed class AppUpdateService
    {
        private readonly MobileApi _api;

        public AppUpdateService(MobileApi api)
        {
            _api = api;
        }

        public async Task<AppUpdateInfo> CheckAsync()
        {
            var m = await _api.AppUpdateAsync().ConfigureAwait(false);
            // installer_url wins, and update_url is used only when that is missing or blank. Both
            // may be absent, which leaves InstallerUrl null and makes InstallAsync throw.
            var url = GetString(m, "installer_url");
            if (string.IsNullOrWhiteSpace(url))
                url = GetString(m, "update_url");

            // Missing or non-integer version codes default to 1, so a reply without
            // latest_version_code reports no update for any build whose code is at least 1.
            return new AppUpdateInfo
            {
                LatestVersionCode = ToInt(m, "latest_version_code", 1),
                LatestVersionName = GetString(m, "latest_version_name") ?? AppConfig.AppVersion,
                MinVersionCode = ToInt(m, "min_version_code", 1),
                Force = ToBool(m, "force"),
                Changelog = GetString(m, "changelog") ?? "",
                InstallerUrl = url
            };
        }

        /// <summary>Скачивает обновление и применяет через скрипт (обновление поверх установленного VPN Ducks).</summary>
        public async Task InstallAsync(AppUpdateInfo info, IProgress<double> progress, CancellationToken ct)
        {
            if (info == null) throw new InvalidOperationException("Нет данных обновления.");
            if (string.IsNullOrWhiteSpace(info.InstallerUrl))
                throw new InvalidOperationException("Сервер не вернул ссылку на обновление.");

            var installerUrl = info.InstallerUrl.Trim();
            var dir = Path.Combine(Path.GetTempPath(), "VPN-Ducks-Update");
            Directory.CreateDirectory(dir);

            // The write probe picks the route: a folder that can't be written skips the in-place
            // update and goes straight to the setup.
            if (CanWriteInstallDir())
            {
                try
                {
                    await ApplyInPlaceAsync(installerUrl, dir, progress, ct).ConfigureAwait(false);
                    return;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is passed on, so a user's cancel is never turned into a setup
                    // run.
                    throw;
                }
                catch
                {
                }
            }

            // Reached when the folder isn't writable or the in-place route failed for any reason
            // other than cancellation.
            await RunSilentSetupAsync(installerUrl, dir, progress, ct).ConfigureAwait(false);
        }

        private static async Task ApplyInPlaceAsync(string installerUrl, string dir, IProgress<double> progress, CancellationToken ct)
        {
            var zipUrl = ZipUrlFromInstaller(installerUrl);
            var zipPath = Path.Combine(dir, "TordaNia-update.zip");
            // The download fills progress up to 0.85; extraction and script launch then report
            // 0.9, 0.96 and 1.
            await DownloadAsync(zipUrl, zipPath, progress, 0.85, ct).ConfigureAwait(false);

            if (progress != null) progress.Report(0.9);
            // A new folder name per attempt keeps files from earlier extractions out of this
            // payload.
            var extractDir = Path.Combine(dir, "payload-" + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
            ZipFile.ExtractToDirectory(zipPath, extractDir);

            // A null result means the archive has no app executable. The throw here makes
            // InstallAsync fall back to the setup.
            var payloadRoot = FindPayloadDir(extractDir);
            if (payloadRoot == null) throw new InvalidOperationException("В архиве нет файлов приложения.");

            if (progress != null) progress.Report(0.96);
            // The copy runs only after this process has exited, so the new files take effect when
            // the app closes.
            LaunchApplyScript(payloadRoot, AppDomain.CurrentDomain.BaseDirectory);
            if (progress != null) progress.Report(1);
        }

        private static async Task RunSilentSetupAsync(string installerUrl, string dir, IProgress<double> progress, CancellationToken ct)
        {
            var setupUrl = SetupUrlFromInstaller(installerUrl);
            var target = Path.Combine(dir, "TordaNia-Setup-update.exe");
            // Setup progress reaches 0.98 during the download and jumps to 1 just before launch.
            await DownloadAsync(setupUrl, target, progress, 0.98, ct).ConfigureAwait(false);

            if (progress != null) progress.Report(1);

            // The switches ask the installer to run without UI or message boxes, skip a restart
            // and close running copies. Shell execution lets Windows show its elevation prompt for
            // it.
            var psi = new ProcessStartInfo
            {
                FileName = target,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS",
                UseShellExecute = true
            };

            try
            {
                // A null return is treated the same as a failed start.
                if (Process.Start(psi) == null)
                    throw new InvalidOperationException("Не удалось запустить установщик.");
            }
            catch (Win32Exception e) when (e.NativeErrorCode == 1223)
            {
                // Native error 1223 gets its own message asking the user to allow the Windows
                // prompt; any other Win32 error gets the generic one.
                throw new InvalidOperationException("Разрешите установку в окне Windows — без этого обновление не поставится.");
            }
            catch (Win32Exception)
            {
                throw new InvalidOperationException("Не удалось запустить установщик.");
            }
        }

        private static async Task DownloadAsync(string url, string target, IProgress<double> progress, double until, CancellationToken ct)
        {
            // A leftover file is removed first; if that fails, FileMode.Create below still
            // truncates it.
            if (File.Exists(target))
            {
                try { File.Delete(target); } catch { }
            }

            // Proxy use is turned off for this client, so the download goes direct.
            var handler = new HttpClientHandler { UseProxy = false };
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) })
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", AppConfig.ClientUserAgent);
                // ResponseHeadersRead lets the body stream to disk in 80 KB chunks instead of
                // being buffered whole in memory.
                using (var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    var total = resp.Content.Headers.ContentLength;
                    using (var input = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024, true))
                    {
                        var buffer = new byte[80 * 1024];
                        long readTotal = 0;
                        int n;
                        while ((n = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                            readTotal += n;
                            // Progress is scaled into 0..until, and nothing is reported without a
                            // Content-Length. For example, with until 0.85, 40 of 80 MB gives
                            // 0.425.
                            if (progress != null && total.HasValue && total.Value > 0)
                                progress.Report(Math.Min(until, until * readTotal / total.Value));
                        }
                    }
                }
            }
        }

        /// <summary>Пишет cmd-скрипт, который ждёт выхода текущего процесса, копирует новые файлы поверх
        /// папки приложения и снова запускает его.</summary>
        private static void LaunchApplyScript(string payloadDir, string appDir)
        {
            var pid = Process.GetCurrentProcess().Id.ToString();
            // A fixed name in the temp folder, so each update overwrites the previous script.
            var scriptPath = Path.Combine(Path.GetTempPath(), "tordania-apply-update.cmd");
            // Trailing backslashes are trimmed so the appended "\*" and "\" don't double up.
            var source = payloadDir.TrimEnd('\\');
            var target = appDir.TrimEnd('\\');
            var exe = Path.Combine(target, "TordaNia.exe");

            var sb = new StringBuilder();
            sb.Append("@echo off\r\n");
            sb.Append("setlocal\r\n");
            sb.Append(":wait\r\n");
            // find sets errorlevel 0 while the PID is still listed, so the loop keeps waiting;
            // ping -n 2 to localhost acts as a sleep of about one second.
            sb.Append("tasklist /FI \"PID eq ").Append(pid).Append("\" 2>nul | find \"").Append(pid).Append("\" >nul\r\n");
            sb.Append("if not errorlevel 1 (\r\n");
            sb.Append("  ping -n 2 127.0.0.1 >nul\r\n");
            sb.Append("  goto wait\r\n");
            sb.Append(")\r\n");
            // After the process is gone, a further pause of about two seconds comes before
            // copying.
            sb.Append("ping -n 3 127.0.0.1 >nul\r\n");
            // xcopy /E copies all subfolders, /Y overwrites without asking, /I treats the target
            // as a folder and /Q suppresses file names.
            sb.Append("xcopy /Y /E /Q /I \"").Append(source).Append("\\*\" \"").Append(target).Append("\\\" >nul\r\n");
            // start with an empty title launches the app separately, so it doesn't depend on the
            // script window.
            sb.Append("start \"\" \"").Append(exe).Append("\"\r\n");
            // cmd reads a script in the OEM code page, so non-ASCII paths are written in it too.
            File.WriteAllText(scriptPath, sb.ToString(), Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));

            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"" + scriptPath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        private static string FindPayloadDir(string root)
        {
            // The payload root is the folder of the first TordaNia.exe found at any depth, so
            // archives with a wrapper folder still work.
            var found = Directory.GetFiles(root, "TordaNia.exe", SearchOption.AllDirectories);
            return found.Length > 0 ? Path.GetDirectoryName(found[0]) : null;
        }

        private static bool CanWriteInstallDir()
        {
            try
            {
                // Writing and then deleting a probe file is the test; any exception, such as
                // access denied, means the folder is not writable.
                var probe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".upd-write");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For example, .../TordaNia-Setup-x64.exe becomes .../TordaNia-Setup-x64.zip. A URL ending
        /// in neither extension, including an empty one, uses the default download base.
        /// </summary>
        internal static string ZipUrlFromInstaller(string url)
        {
            var u = (url ?? "").Trim();
            if (u.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return u;
            if (u.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return u.Substring(0, u.Length - 4) + ".zip";
            return DefaultDownloadBase() + "/TordaNia-Setup-x64.zip";
        }

        /// <summary>
        /// Mirror of ZipUrlFromInstaller: .zip becomes .exe, .exe stays, and anything else uses the
        /// default base.
        /// </summary>
        internal static string SetupUrlFromInstaller(string url)
        {
            var u = (url ?? "").Trim();
            if (u.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return u;
            if (u.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return u.Substring(0, u.Length - 4) + ".exe";
            return DefaultDownloadBase() + "/TordaNia-Setup-x64.exe";
        }

        /// <summary>
        /// Uses the first configured API base without its trailing slash; if that lookup throws, a
        /// fixed fallback base is returned.
        /// </summary>
        private static string DefaultDownloadBase()
        {
            try
            {
                return AppConfig.ApiBaseUrls()[0].TrimEnd('/') + "/downloads/vpn-ducks";
            }
            catch
            {
                return "https://go.example/downloads/vpn-ducks";
            }
        }

        /// <summary>
        /// Parses the value's string form, so numbers and strings such as "42" both work; anything
        /// unparsable returns d.
        /// </summary>
        private static int ToInt(Dictionary<string, object> map, string key, int d)
        {
            if (map == null) return d;
            if (!map.TryGetValue(key, out var o) || o == null) return d;
            if (int.TryParse(Convert.ToString(o), out var i)) return i;
            return d;
        }

        /// <summary>
        /// True only for "1" or for "true" in any case. Convert.ToString(true) gives "True", so a
        /// boolean true also counts.
        /// </summary>
        private static bool ToBool(Dictionary<string, object> map, string key)
        {
            if (map == null) return false;
            if (!map.TryGetValue(key, out var o) || o == null) return false;
            var s = Convert.ToString(o);
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank text becomes null, so callers can chain ?? for defaults.
        /// </summary>
        private static string GetString(Dictionary<string, object> map, string key)
        {
            if (map == null) return null;
            if (!map.TryGetValue(key, out var o) || o == null) return null;
            var s = Convert.ToString(o);
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
    }
}
