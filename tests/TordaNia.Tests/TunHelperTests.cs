/*
 * Runs the TUN helper as a separate mono process through HelperRun and talks to it with
 * TunHelperClient. The tests check the sing-box config it writes, the state in its status file,
 * and the sing-box child process it starts. The first test walks through start, stop, a start
 * without sing-box, and exit. The second kills the parent whose pid the helper was given and
 * expects the helper and its child to end. The third goes through ConnectionManager in tun mode
 * with an include filter. Children and Alive read /proc, so these tests rely on Linux.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TordaNia.Core.Vpn;
using Xunit;

namespace TordaNia.Tests
{
    /// <summary>
    /// The TUN helper (TordaNia.exe --tun-helper) started as Program starts it,
    /// with the sing-box stand-in and wintun.dll beside the exe for these tests only.
    /// </summary>
    public class TunHelperTests
    {
        /// <summary>
        /// The exact JSON fragment the config must hold for an include filter of Telegram.exe: that
        /// process's traffic goes to the proxy outbound.
        /// </summary>
        private const string IncludeRule = "{\"process_name\":[\"Telegram.exe\"],\"outbound\":\"proxy\"}";

        [Fact]
        public async Task TunHelper_AnswersStartStopExitFromClient()
        {
            using (var box = new Sandbox())
            using (var run = new HelperRun(Path.Combine(box.WorkDir, "tun"), Process.GetCurrentProcess().Id))
            {
                var client = new TunHelperClient();
                // Under mono the helper can take a while to start, so up to 30 s is allowed.
                await Wait.Until(() => client.IsAlive, 30000);

                await client.StartTunAsync(new TunRequest { SocksPort = 23456, Included = { "Telegram.exe" }, LocalDns = "127.0.0.1" });
                // One start must leave exactly one sing-box-*.json in the tun folder.
                string config = File.ReadAllText(Assert.Single(run.Configs()));
                Assert.Contains("\"server_port\":23456", config);
                Assert.Contains(IncludeRule, config);
                Assert.Equal("running", run.State());
                // The helper must have exactly one live child, the sing-box it started. Its pid is
                // kept so the test can watch it end.
                int singBox = Assert.Single(Children(run.Helper.Id));

                await client.StopTunAsync();
                // Stop removes the config file, and the status then reads stopped.
                Assert.Empty(run.Configs());
                Assert.Equal("stopped", run.State());
                await Wait.Until(() => !Alive(singBox));

                // Without sing-box the answer is an error, and the client throws its text.
                File.Delete(Path.Combine(HelperRun.Bin, "sing-box.exe"));
                // With sing-box.exe gone, the start fails, the thrown text names sing-box, and the
                // status file holds error.
                Exception error = await Assert.ThrowsAnyAsync<Exception>(() => client.StartTunAsync(new TunRequest { SocksPort = 23456 }));
                Assert.Contains("sing-box", error.Message);
                Assert.Equal("error", run.State());

                // Exit asks the helper to quit. It must end within 20 s, and the client then
                // reports it as not alive.
                client.Exit();
                Assert.True(run.Helper.WaitForExit(20000), "the helper did not quit on exit");
                Assert.False(client.IsAlive);
            }
        }

        [Fact]
        public async Task TunHelper_QuitsWhenParentIsGone()
        {
            // A sleep process serves as the parent so it can be killed mid-test without touching
            // the test host.
            using (var box = new Sandbox())
            using (Process parent = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false }))
            using (var run = new HelperRun(Path.Combine(box.WorkDir, "tun"), parent.Id))
            {
                var client = new TunHelperClient();
                await Wait.Until(() => client.IsAlive, 30000);
                await client.StartTunAsync(new TunRequest { SocksPort = 23456 });
                int singBox = Assert.Single(Children(run.Helper.Id));

                // Killing the parent must make the helper quit by itself.
                parent.Kill();
                parent.WaitForExit();
                Assert.True(run.Helper.WaitForExit(20000), "the helper outlived its parent");
                await Wait.Until(() => !Alive(singBox), 10000); // sing-box goes with the helper
                Assert.False(client.IsAlive);
            }
        }

        [Fact]
        public async Task TunMode_ConnectsWithIncludedAppsInSingBoxConfig()
        {
            using (var box = new Sandbox())
            using (var run = new HelperRun(Path.Combine(box.WorkDir, "tun"), Process.GetCurrentProcess().Id))
            {
                // With the default activePlan, SignedInAsync registers with a referral, which
                // gives an active trial.
                AppServices s = await box.SignedInAsync();
                try
                {
                    // A new client is built on each poll only to check whether the helper is up.
                    await Wait.Until(() => new TunHelperClient().IsAlive, 30000);
                    s.Engine.PreferredMode = "tun";
                    // Include mode with Telegram.exe must produce the same rule that the client
                    // test checks.
                    s.Cm.SetAppFilterMode("include");
                    s.Cm.SetIncludedApps(new[] { "Telegram.exe" });

                    await s.Cm.ConnectAsync();
                    // Waits for either end state before asserting, so a failed connect reports the
                    // manager's message instead of timing out.
                    await Wait.Until(() => s.Cm.State == TunnelState.Connected || s.Cm.State == TunnelState.Disconnected, 60000);
                    Assert.True(s.Cm.State == TunnelState.Connected, "not connected: " + s.Cm.Message);
                    Assert.Equal(VpnMode.Tun, s.Cm.Mode);

                    string config = File.ReadAllText(Assert.Single(run.Configs()));
                    Assert.Contains(IncludeRule, config);
                    // With an include filter, anything not matched goes direct.
                    Assert.Contains("\"final\":\"direct\"}", config);
                    // sing-box's proxy is the socks inbound of the running xray core.
                    int port = int.Parse(Regex.Match(config, "\"type\":\"socks\",\"tag\":\"proxy\",\"server\":\"127.0.0.1\",\"server_port\":(\\d+)").Groups[1].Value);
                    // A successful connect shows the socks inbound is listening. The using block
                    // closes the connection at once.
                    using (var socks = new TcpClient()) socks.Connect("127.0.0.1", port);

                    // A filter saved while the tunnel can't restart (a damaged sing-box.exe) fails
                    // for the apps page to show, not as a success.
                    File.Delete(Path.Combine(HelperRun.Bin, "sing-box.exe"));
                    // A text file in place of the exe makes the restart fail when sing-box is
                    // launched, not because the file is missing.
                    File.WriteAllText(Path.Combine(HelperRun.Bin, "sing-box.exe"), "damaged");
                    s.Cm.SetIncludedApps(new[] { "Telegram.exe", "firefox.exe" });
                    // ApplyAppFilterLiveAsync must throw, and Cm.Message must carry the same text
                    // for the apps page.
                    Exception failed = await Assert.ThrowsAnyAsync<Exception>(() => s.Cm.ApplyAppFilterLiveAsync());
                    Assert.Equal(failed.Message, s.Cm.Message);

                    await s.Cm.DisconnectAsync();
                    // Disconnect removes the sing-box config.
                    Assert.Empty(run.Configs());
                }
                finally
                {
                    // Shutdown runs even if an assert fails. It must also end the helper, which is
                    // checked after the finally.
                    s.Cm.Shutdown();
                }
                Assert.True(run.Helper.WaitForExit(20000), "shutdown left the helper running");
            }
        }

        private static bool Alive(int pid)
        {
            // The state field follows the last ')' in /proc/<pid>/stat, because the command name
            // in parentheses may contain spaces. A Z state or an unreadable file counts as not
            // alive.
            try { return File.ReadAllText("/proc/" + pid + "/stat").Split(')').Last().Trim()[0] != 'Z'; }
            catch { return false; }
        }

        private static List<int> Children(int pid)
        {
            var found = new List<int>();
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                int p;
                if (!int.TryParse(Path.GetFileName(d), out p)) continue;
                try
                {
                    // After the last ')', field 0 is the state and field 1 the parent pid. Zombies
                    // are skipped, and processes that end between listing and reading fall into
                    // the empty catch.
                    string[] f = File.ReadAllText(d + "/stat").Split(')').Last().Trim().Split(' ');
                    if (f[0] != "Z" && int.Parse(f[1]) == pid) found.Add(p);
                }
                catch { }
            }
            return found;
        }

        /// <summary>The stand-ins beside the exe and `mono TordaNia.exe --tun-helper dir pid`; all removed after.</summary>
        private sealed class HelperRun : IDisposable
        {
            /// <summary>
            /// The test output folder, which holds TordaNia.exe and receives the copied sing-box
            /// files.
            /// </summary>
            public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
            private readonly string _dir;

            public HelperRun(string dir, int parentPid)
            {
                _dir = dir;
                // Climbs five folders up from the output folder to reach stubs/sing-box.
                string stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "..", "stubs", "sing-box"));
                foreach (string name in new[] { "sing-box.exe", "wintun.dll" })
                    File.Copy(Path.Combine(stubs, name), Path.Combine(Bin, name), true);
                // The copied file needs the execute bit before the helper can start it.
                Process.Start("chmod", "+x \"" + Path.Combine(Bin, "sing-box.exe") + "\"").WaitForExit();
                // Started as mono TordaNia.exe --tun-helper dir pid, with both paths quoted in
                // case they contain spaces.
                Helper = Process.Start(new ProcessStartInfo("mono",
                    "\"" + Path.Combine(Bin, "TordaNia.exe") + "\" --tun-helper \"" + dir + "\" " + parentPid) { UseShellExecute = false });
            }

            public Process Helper { get; }

            /// <summary>
            /// A missing folder counts as no configs, since the helper may not have created it yet.
            /// </summary>
            public string[] Configs() => Directory.Exists(_dir) ? Directory.GetFiles(_dir, "sing-box-*.json") : new string[0];

            public string State()
            {
                // The status file is briefly missing while the helper replaces it.
                Dictionary<string, object> st = null;
                // Tries up to 100 reads 20 ms apart, about 2 s in all. If every read fails, st
                // stays null and Convert.ToString turns the null into an empty string.
                for (int i = 0; i < 100 && (st = TunHelperFiles.Read(TunHelperFiles.Status(_dir))) == null; i++) System.Threading.Thread.Sleep(20);
                return Convert.ToString(st?["state"]);
            }

            public void Dispose()
            {
                if (!Helper.HasExited)
                {
                    // Children are killed before the helper, so none is left running once their
                    // parent is gone.
                    foreach (int child in Children(Helper.Id)) try { Process.GetProcessById(child).Kill(); } catch { }
                    try { Helper.Kill(); Helper.WaitForExit(5000); } catch { }
                }
                Helper.Dispose();
                // Removes the copied files so later tests run without sing-box beside the exe.
                foreach (string name in new[] { "sing-box.exe", "wintun.dll" }) File.Delete(Path.Combine(Bin, name));
            }
        }
    }
}
