/*
 * Runs the elevated helper loop, which checks a command file every 100 ms while the parent process
 * is alive and writes a status file back. A command counts as new when its seq differs from the
 * last one seen. A "start" command launches sing-box with a TUN config built from the command's
 * fields, and "stop" or "exit" shut it down. The client and the helper share only these two files
 * in dir. On leaving the loop, sing-box is disposed and a final stopped status is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using static TordaNia.Core.Vpn.TunHelperClient;

namespace TordaNia.Core.Vpn
{
    /// <summary>Сама служба (TordaNia.exe --tun-helper, с правами администратора): хартбит, команды клиента, sing-box.</summary>
    internal static class TunHelperHost
    {
        /// <summary>
        /// Returns 0 both when the parent disappears and when an "exit" command arrives. Exceptions
        /// from a start or stop are caught and reported as the "error" state, while any other
        /// exception leaves the loop through finally.
        /// </summary>
        public static int Run(string dir, int parentPid)
        {
            Directory.CreateDirectory(dir);
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var singBox = new SingBoxProcess();
            // A command left over from before this helper started counts as answered, so it is not acted on.
            long seq = Long(TunHelperFiles.Read(TunHelperFiles.Cmd(dir)), "seq");
            string state = "stopped", error = null;
            long beat = 0;
            try
            {
                while (ParentAlive(parentPid))
                {
                    Dictionary<string, object> cmd = TunHelperFiles.Read(TunHelperFiles.Cmd(dir));
                    // Any differing seq is answered, including a lower one, so the client only
                    // needs to change the value, not increase it. A null command file is never
                    // answered.
                    bool answer = cmd != null && Long(cmd, "seq") != seq;
                    if (answer)
                    {
                        seq = Long(cmd, "seq");
                        string action = Str(cmd, "action");
                        // Clearing error here keeps a message from an earlier failure from
                        // appearing in the status of a later command. An unknown action still
                        // clears error, records the new seq and gets a status reply with the state
                        // unchanged.
                        error = null;
                        try
                        {
                            if (action == "start")
                            {
                                // StartAsync stops a running sing-box first, so a new start restarts it with the new request.
                                singBox.StartAsync(SingBoxProcess.BuildTunConfig(Request(cmd)), dir).GetAwaiter().GetResult();
                                state = "running";
                            }
                            else if (action == "stop" || action == "exit")
                            {
                                singBox.StopAsync().GetAwaiter().GetResult();
                                state = "stopped";
                            }
                        }
                        catch (Exception ex)
                        {
                            state = "error";
                            error = ex.Message;
                        }
                        // "exit" returns before the loop's status write, so the only reply it gets
                        // is the final stopped status written in finally.
                        if (action == "exit") return 0;
                    }
                    // The status is the answer (same seq) and the heartbeat at once: written after each command and about every second.
                    if (answer || TunHelperFiles.NowMs() - beat >= 1000)
                    {
                        beat = TunHelperFiles.NowMs();
                        var status = new Dictionary<string, object> { { "hb", beat }, { "seq", seq }, { "state", state } };
                        if (error != null) status["error"] = error;
                        TunHelperFiles.WriteAtomic(TunHelperFiles.Status(dir), ser.Serialize(status));
                    }
                    // The 100 ms sleep sets how quickly a new command is noticed.
                    Thread.Sleep(100);
                }
                return 0;
            }
            finally
            {
                singBox.Dispose();
                // The last status has no "hb", so the client sees the helper gone at once.
                TunHelperFiles.WriteAtomic(TunHelperFiles.Status(dir), ser.Serialize(new Dictionary<string, object> { { "seq", seq }, { "state", "stopped" } }));
            }
        }

        /// <summary>
        /// Any failure to look up the pid, such as the process no longer existing, counts as the
        /// parent being gone and ends the loop.
        /// </summary>
        private static bool ParentAlive(int pid)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid)) return !p.HasExited;
            }
            catch
            {
                return false;
            }
        }

        // The fields TunHelperClient.StartTunAsync writes.
        private static TunRequest Request(Dictionary<string, object> cmd)
        {
            // Blackhole is on only when the field's text parses as boolean true, so a missing or
            // malformed value gives false.
            bool blackhole;
            return new TunRequest
            {
                SocksPort = (int)Long(cmd, "socks_port"),
                Blackhole = bool.TryParse(Str(cmd, "blackhole"), out blackhole) && blackhole,
                Included = List(cmd, "included"),
                Excluded = List(cmd, "excluded"),
                DirectDomains = List(cmd, "direct_domains"),
                LocalDns = Str(cmd, "local_dns")
            };
        }

        /// <summary>
        /// A missing key or a plain string yields an empty list, never null. The string check stops
        /// a string value from being enumerated character by character.
        /// </summary>
        private static List<string> List(Dictionary<string, object> m, string k)
        {
            object v;
            return m.TryGetValue(k, out v) && v is IEnumerable e && !(v is string)
                ? e.Cast<object>().Select(x => Convert.ToString(x)).ToList()
                : new List<string>();
        }
    }
}
