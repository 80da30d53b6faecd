/*
 * Runs a console core executable with a freshly written JSON config, keeps its last 30 output
 * lines, and stops it on demand. StartAsync first stops any previous run and writes a uniquely
 * named config. It launches the core with proxy variables stripped and asset paths set, then
 * attaches the process to ProcessJob. After a short grace period it throws with the last output
 * line if the core has already exited. StopAsync kills the process, waits up to three seconds and
 * deletes the config file; Dispose runs it synchronously. XrayProcess binds the wrapper to the
 * xray executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace TordaNia.Core.Vpn
{
    /// <summary>Общий враппер для любого консольного ядра: стартует, мониторит, останавливает, хранит лог последних строк.</summary>
    internal class CoreProcess : IDisposable
    {
        private readonly string _exePath;
        private readonly string _name;
        private Process _proc;
        private string _configPath;
        /// <summary>
        /// _gate guards _proc, while the tail list is locked on itself, so output callbacks never
        /// wait on _gate.
        /// </summary>
        private readonly object _gate = new object();
        private readonly LinkedList<string> _tail = new LinkedList<string>();

        public CoreProcess(string exePath, string name)
        {
            _exePath = exePath;
            _name = name;
        }

        public bool IsRunning
        {
            // HasExited can throw for a disposed or unstarted process; that counts as not running.
            get { lock (_gate) { try { return _proc != null && !_proc.HasExited; } catch { return false; } } }
        }

        public string LastOutput
        {
            get { lock (_tail) { return string.Join("\n", _tail); } }
        }

        public async Task StartAsync(string jsonConfig, string configDir = null, int startupGraceMs = 400)
        {
            // Stopping first keeps a restart from leaving two cores running or an old config file
            // behind.
            await StopAsync().ConfigureAwait(false);
            if (!File.Exists(_exePath))
                throw new VpnFatalException(_name + " не найден. Переустановите VPN Ducks.");

            var dir = configDir ?? AppPaths.WorkDir;
            Directory.CreateDirectory(dir);
            // A new GUID per start gives each run its own file, for example xray-<32 hex
            // digits>.json.
            var path = Path.Combine(dir, _name + "-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, jsonConfig);
            _configPath = path;
            // Clearing the tail means the error message of a failed start shows only this run's
            // lines.
            lock (_tail)
                _tail.Clear();

            var psi = new ProcessStartInfo
            {
                FileName = _exePath,
                Arguments = "run -c \"" + path + "\"",
                WorkingDirectory = Path.GetDirectoryName(_exePath) ?? AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            StripProxyEnvironment(psi);
            var assetDir = Path.GetDirectoryName(_exePath);
            if (!string.IsNullOrEmpty(assetDir))
            {
                // Both spellings of the asset-location variable are set to the executable's
                // folder.
                psi.EnvironmentVariables["xray.location.asset"] = assetDir;
                psi.EnvironmentVariables["XRAY_LOCATION_ASSET"] = assetDir;
            }
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            p.OutputDataReceived += (s, e) => AddLine(e.Data);
            p.ErrorDataReceived += (s, e) => AddLine(e.Data);

            if (!p.Start())
                throw new Exception("Не удалось запустить " + _name);

            ProcessJob.Attach(p);
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            lock (_gate) _proc = p;

            // A core that exits within the grace period (400 ms by default) counts as a failed
            // start, reported with its last non-empty output line.
            await Task.Delay(startupGraceMs).ConfigureAwait(false);
            if (p.HasExited)
            {
                var tail = LastOutput;
                throw new Exception(_name + " не запустился" +
                                    (string.IsNullOrWhiteSpace(tail) ? "" : ": " + LastLine(tail)));
            }
        }

        public async Task StopAsync()
        {
            Process p;
            // The handle is taken and cleared under the lock, so overlapping StopAsync calls
            // dispose it only once.
            lock (_gate) { p = _proc; _proc = null; }
            if (p != null)
            {
                try
                {
                    if (!p.HasExited)
                    {
                        p.Kill();
                        // The wait runs on the thread pool so the caller isn't blocked; errors
                        // from the kill or the wait are ignored.
                        await Task.Run(() => p.WaitForExit(3000)).ConfigureAwait(false);
                    }
                }
                catch { }
                finally
                {
                    try { p.Dispose(); } catch { }
                }
            }
            try
            {
                if (_configPath != null && File.Exists(_configPath)) File.Delete(_configPath);
            }
            catch { }
            _configPath = null;
        }

        /// <summary>Убираем прокси-переменные окружения перед запуском ядра.</summary>
        private static void StripProxyEnvironment(ProcessStartInfo psi)
        {
            // Both upper- and lower-case names are removed, then NO_PROXY is set to "*" in both
            // cases. The core thus inherits no proxy address and a wildcard bypass.
            foreach (var key in new[] { "HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY",
                                        "http_proxy", "https_proxy", "all_proxy",
                                        "NO_PROXY", "no_proxy" })
            {
                if (psi.EnvironmentVariables.ContainsKey(key))
                    psi.EnvironmentVariables.Remove(key);
            }
            psi.EnvironmentVariables["NO_PROXY"] = "*";
            psi.EnvironmentVariables["no_proxy"] = "*";
        }

        private void AddLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            lock (_tail)
            {
                // Lines are trimmed and blank ones dropped; past 30, the oldest are removed first.
                _tail.AddLast(line.Trim());
                while (_tail.Count > 30) _tail.RemoveFirst();
            }
        }

        private static string LastLine(string tail)
        {
            // Returns the last non-empty line, cut to 200 characters, or an empty string when
            // every line is blank.
            var lines = tail.Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                var l = lines[i].Trim();
                if (l.Length > 0) return l.Length > 200 ? l.Substring(0, 200) : l;
            }
            return "";
        }

        public void Dispose()
        {
            // Blocks on the async stop and swallows any error, so disposal never throws.
            try { StopAsync().GetAwaiter().GetResult(); } catch { }
        }
    }

    internal sealed class XrayProcess : CoreProcess
    {
        public XrayProcess() : base(AppPaths.XrayExe, "xray") { }
    }
}
