/*
 * Launches an elevated copy of the running executable as a helper and talks to it only through
 * files in a "tun" folder under the work directory. Commands are written atomically to a command
 * file, and the helper's replies and heartbeat are read back from a status file. The helper counts
 * as alive only while its heartbeat is under 4 seconds old. Each command carries a number from
 * _seq. SendAsync waits until the status file echoes that number. A refused elevation prompt is
 * remembered, so later starts fail at once instead of prompting again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TordaNia.Core.Vpn
{
    /// <summary>Клиент сервиса: поднимает процесс-демон и общается с ним по файлам.</summary>
    internal sealed class TunHelperClient
    {
        private readonly string _dir;
        /// <summary>
        /// Shared by SendAsync and Exit and incremented with Interlocked, so concurrent commands
        /// get distinct numbers.
        /// </summary>
        private long _seq;
        private bool _declined;
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _ser =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public TunHelperClient()
        {
            _dir = Path.Combine(AppPaths.WorkDir, "tun");
            Directory.CreateDirectory(_dir);
            _seq = TunHelperFiles.NowMs();
        }

        /// <summary>Пользователь отказал в UAC – повторно не дергаем.</summary>
        public bool Declined { get { return _declined; } }

        /// <summary>Служба запущена и шлёт хартбит.</summary>
        public bool IsAlive
        {
            get
            {
                Dictionary<string, object> st = TunHelperFiles.Read(TunHelperFiles.Status(_dir));
                // Example: an hb written 1000 ms ago gives 1000 < 4000, so the helper is alive. A
                // missing file or hb key makes Long return 0, so the difference is the whole clock
                // value and the result is false.
                return st != null && TunHelperFiles.NowMs() - Long(st, "hb") < 4000L;
            }
        }

        public async Task StartTunAsync(TunRequest request)
        {
            await EnsureHelperAsync().ConfigureAwait(false);

            await SendAsync(new Dictionary<string, object>
            {
                { "action", "start" },
                { "socks_port", request.SocksPort },
                { "blackhole", request.Blackhole },
                { "included", request.Included.ToArray() },
                { "excluded", request.Excluded.ToArray() },
                { "direct_domains", request.DirectDomains.ToArray() },
                { "local_dns", request.LocalDns ?? "" }
            }, 25000).ConfigureAwait(false);
        }

        public async Task StopTunAsync()
        {
            // With no live helper there is nothing to stop. Errors and timeouts below are
            // swallowed, so stopping never throws.
            if (!IsAlive) return;
            try
            {
                await SendAsync(new Dictionary<string, object> { { "action", "stop" } }, 8000).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>Полный выход при закрытии приложения: просит службу завершиться и ждет до 3 секунд.</summary>
        public void Exit()
        {
            if (!IsAlive) return;
            try
            {
                Dictionary<string, object> cmd = new Dictionary<string, object>
                {
                    { "seq", Interlocked.Increment(ref _seq) },
                    { "action", "exit" }
                };
                // Unlike SendAsync, this waits for no reply with a matching seq. It only blocks
                // the thread until the heartbeat goes stale, polling every 100 ms for at most 3
                // seconds.
                TunHelperFiles.WriteAtomic(TunHelperFiles.Cmd(_dir), _ser.Serialize(cmd));

                DateTime until = DateTime.UtcNow.AddSeconds(3);
                while (DateTime.UtcNow < until && IsAlive) Thread.Sleep(100);
            }
            catch
            {
            }
        }

        private async Task EnsureHelperAsync()
        {
            if (IsAlive) return;
            if (_declined) throw new ElevationDeclinedException();

            // Removes any leftover command file before launching, so the new helper does not find
            // an earlier command waiting.
            try { File.Delete(TunHelperFiles.Cmd(_dir)); } catch { }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = Process.GetCurrentProcess().MainModule.FileName,
                Arguments = TunHelperFiles.Arg + " \"" + _dir + "\" " + Process.GetCurrentProcess().Id,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };

            try
            {
                // Only the launch is awaited and the handle is released at once. Readiness is
                // judged by the heartbeat loop below.
                using (Process.Start(psi)) { }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
            {
                // Remembered so that every later EnsureHelperAsync call throws without showing the
                // prompt again.
                _declined = true;
                throw new ElevationDeclinedException();
            }

            // Ждем, пока служба начнет писать статус с хартбитом.
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            // Polls every 150 ms, about 100 checks before the 15-second deadline.
            while (DateTime.UtcNow < deadline)
            {
                if (IsAlive) return;
                await Task.Delay(150).ConfigureAwait(false);
            }

            throw new VpnFatalException("Служба туннеля не запустилась");
        }

        private async Task SendAsync(Dictionary<string, object> cmd, int timeoutMs)
        {
            long seq = Interlocked.Increment(ref _seq);
            // Written into the caller's dictionary, which the helper's status must echo back.
            cmd["seq"] = seq;
            TunHelperFiles.WriteAtomic(TunHelperFiles.Cmd(_dir), _ser.Serialize(cmd));

            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(120).ConfigureAwait(false);
                Dictionary<string, object> st = TunHelperFiles.Read(TunHelperFiles.Status(_dir));
                // A status with another seq belongs to an earlier command, so polling continues.
                // The delay comes before each read, so the first check happens after 120 ms.
                if (st == null || Long(st, "seq") != seq) continue;

                // Once the seq matches, any state other than "error" counts as success.
                if (Str(st, "state") == "error") throw new Exception(Str(st, "error") ?? "Ошибка туннеля");
                return;
            }
            throw new Exception("Служба туннеля не ответила");
        }

        internal static long Long(Dictionary<string, object> m, string k)
        {
            object v;
            long x;
            // Values are parsed from their string form so numbers of any type work; a missing map,
            // key or non-numeric value gives 0.
            return m != null && m.TryGetValue(k, out v) && v != null && long.TryParse(Convert.ToString(v), out x) ? x : 0;
        }

        internal static string Str(Dictionary<string, object> m, string k)
        {
            object v;
            // Unlike Long, this requires a non-null map.
            return m.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null;
        }
    }
}
