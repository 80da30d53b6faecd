using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using TordaNia.Core;
using TordaNia.Core.Update;
using TordaNia.Core.Vpn;
using TordaNia.UI;
using Xunit;

namespace TordaNia.Tests
{
    /// <summary>
    /// Background jobs, the soft update and exit through the services as Program joins
    /// them, with the real WindowsVpnEngine, the xray stand-in and the local servers of stubs/start.sh.
    /// </summary>
    public class BackgroundJobsTests
    {
        /// <summary>The services composed while TORDANIA_API_URL names another API address.</summary>
        static AppServices ServicesWithApi(Sandbox box, string url)
        {
            string previous = Environment.GetEnvironmentVariable("TORDANIA_API_URL");
            Environment.SetEnvironmentVariable("TORDANIA_API_URL", url);
            try { return box.Services(); }
            finally { Environment.SetEnvironmentVariable("TORDANIA_API_URL", previous); }
        }

        [Fact]
        public async Task SubscriptionFetch_ThroughNodeWhenDirectFails_CacheWhenBothFail()
        {
            // An API address this machine can't resolve; the VPN servers hand it on to the backend.
            string nodeOnly = Environment.GetEnvironmentVariable("TORDANIA_NODE_ONLY_API_URL");
            Assert.False(string.IsNullOrEmpty(nodeOnly), "TORDANIA_NODE_ONLY_API_URL is not set: . the stand-ins' env first");
            using (var box = new Sandbox())
            {
                AppServices first = await box.SignedInAsync();
                await Wait.Within(first.Cm.RefreshServersAsync());
                first.Cm.Shutdown();
                string body = first.Store.Get(ConnectionManager.KSubscriptionBody);
                Assert.True(first.Cm.LastRefreshOk && first.Cm.Groups.Count > 0, "servers not loaded directly: " + first.Cm.Message);

                // Direct request fails: the body comes through a node (the cache is emptied, so only a node can answer).
                AppServices s = ServicesWithApi(box, nodeOnly);
                try
                {
                    Assert.NotEmpty(s.Cm.Groups);   // the saved list gives the tunnel candidates
                    s.Store.Set(ConnectionManager.KSubscriptionBody, "");
                    await Wait.Within(s.Cm.RefreshServersAsync());
                    Assert.True(s.Cm.LastRefreshOk, "not loaded through a node: " + s.Cm.Message);
                    Assert.Equal(body, s.Store.Get(ConnectionManager.KSubscriptionBody));
                    Assert.Equal(VpnMode.None, s.Cm.Mode);
                    await Wait.Until(() => Machine.CoresOf(box).Length == 0);   // the fetch core is stopped
                }
                finally { s.Cm.Shutdown(); }

                // API down directly and through every node: the cached body, and without it a failure.
                AppServices down = ServicesWithApi(box, "http://127.0.0.1:21099");
                try
                {
                    await Wait.Within(down.Cm.RefreshServersAsync());
                    Assert.True(down.Cm.LastRefreshOk, "cached body not used: " + down.Cm.Message);
                    down.Store.Set(ConnectionManager.KSubscriptionBody, "");
                    await Wait.Within(down.Cm.RefreshServersAsync());
                    Assert.False(down.Cm.LastRefreshOk, "loaded with the API down and no cache");
                    Assert.NotEmpty(down.Cm.Groups);   // the list on screen stays
                }
                finally { down.Cm.Shutdown(); }
                await Wait.Until(() => Machine.CoresOf(box).Length == 0);
            }
        }

        [Fact]
        public async Task ClientConfigPoll_NewEpochForcesSubscriptionRefresh()
        {
            using (var box = new Sandbox())
            {
                AppServices s = await box.SignedInAsync();
                try
                {
                    await s.ConfigSync.SyncAsync();   // takes the server's epoch
                    Assert.False(await s.ConfigSync.SyncAsync(), "the same epoch forced a refresh");
                    Assert.False(s.ConfigSync.IsSubscriptionRefreshDue(), "refresh due right after a sync");
                    Assert.Empty(s.Cm.Groups);

                    int epoch = Convert.ToInt32((await s.Api.ClientConfigAsync())["force_refresh_epoch"]);
                    await Backend.PostAsync("/stub/client_config", "{\"force_refresh_epoch\": " + (epoch + 1) + "}");
                    Assert.True(await s.ConfigSync.SyncAsync(), "a new epoch did not force a refresh");
                    // What the home screen's poll does then.
                    await Wait.Within(s.Cm.RefreshServersAsync());
                    Assert.True(s.Cm.LastRefreshOk && s.Cm.Groups.Count > 0, "servers not refreshed: " + s.Cm.Message);
                    Assert.False(await s.ConfigSync.SyncAsync(), "the epoch forced a second refresh");
                }
                finally { s.Cm.Shutdown(); }
            }
        }

        [Fact]
        public void SoftUpdate_BannerDownloadsZipAndRunsApplyScriptThroughCmd()
        {
            string log = Environment.GetEnvironmentVariable("TORDANIA_CMD_LOG");
            Assert.False(string.IsNullOrEmpty(log), "TORDANIA_CMD_LOG is not set: . the stand-ins' env first");
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            string recorded = "";
            using (var box = new Sandbox())
            {
                AppServices s = box.Services();
                bool exited = false;
                Ui.Run(async () =>
                {
                    // The backend offers 1.0.1 for this test only (the seed offers the running version).
                    await Backend.PostAsync("/stub/app_update", "{\"latest_version_code\": 101, \"latest_version_name\": \"1.0.1\"}");
                    try
                    {
                        AppUpdateInfo info = await s.Updates.CheckAsync();
                        Assert.True(info.NeedsUpdate && !info.MustUpdate, "no soft update offered");
                        // onExit stands for HomeView.ExitApp: the test process must not exit.
                        using (var banner = new UpdateBanner(s.Updates, info, () => exited = true))
                            await banner.RunAsync();
                    }
                    finally { await Backend.PostAsync("/stub/app_update", "{\"latest_version_code\": 100, \"latest_version_name\": \"1.0.0\"}"); }
                    await Wait.Until(() => (recorded = CmdRecord(before, Encoding.UTF8)).Contains("--- end"));
                });
                Assert.True(exited, "onExit not called after the update was applied");
            }

            // cmd.exe /c "…tordania-apply-update.cmd": waits for us, copies the unpacked zip over our folder.
            Assert.Contains("cmd.exe /c " + Path.Combine(Path.GetTempPath(), "tordania-apply-update.cmd"), recorded);
            Assert.Contains("PID eq " + System.Diagnostics.Process.GetCurrentProcess().Id, recorded);
            Match copy = Regex.Match(recorded, "xcopy /Y /E /Q /I \"(.+?)\\\\\\*\" \"(.+?)\\\\\"");
            Assert.True(copy.Success, "no xcopy in the apply script:\n" + recorded);
            string payload = copy.Groups[1].Value;
            try
            {
                Assert.Contains("version 1.0.1", File.ReadAllText(Path.Combine(payload, "TordaNia.exe")));
                Assert.Equal(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'), copy.Groups[2].Value);
            }
            finally { try { Directory.Delete(payload, true); } catch { } }
        }

        [Fact]
        public void SoftUpdate_ApplyScriptNamesACyrillicFolderInTheCodePageCmdReads()
        {
            // A Russian Windows: cmd reads the script in code page 866, and the update's files sit in
            // a Cyrillic folder of the zip, served here by the test itself.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(archive.CreateEntry("Обновление/TordaNia.exe").Open()))
                w.Write("version 1.0.1");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var http = new HttpListener { Prefixes = { url } };
            http.Start();
            Task.Run(() => { var c = http.GetContext(); c.Response.OutputStream.Write(zip.ToArray(), 0, (int)zip.Length); c.Response.Close(); });
            string log = Environment.GetEnvironmentVariable("TORDANIA_CMD_LOG");
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            string recorded = "";
            using (var box = new Sandbox())
            {
                AppServices s = box.Services();
                Ui.Run(async () =>
                {
                    CultureInfo culture = CultureInfo.CurrentCulture;
                    CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
                    try
                    {
                        var info = new AppUpdateInfo { LatestVersionCode = 101, InstallerUrl = url + "TordaNia-Setup-x64.zip" };
                        using (var banner = new UpdateBanner(s.Updates, info, () => { }))
                            await banner.RunAsync();
                    }
                    finally { CultureInfo.CurrentCulture = culture; http.Close(); }
                    await Wait.Until(() => (recorded = CmdRecord(before, Encoding.GetEncoding(866))).Contains("--- end"));
                });
            }
            Match copy = Regex.Match(recorded, "xcopy /Y /E /Q /I \"(.+?)\\\\\\*\"");
            Assert.True(copy.Success, "no xcopy in the apply script:\n" + recorded);
            string payload = copy.Groups[1].Value;
            try
            {
                Assert.Equal("Обновление", Path.GetFileName(payload));
                Assert.True(File.Exists(Path.Combine(payload, "TordaNia.exe")), "the script names no folder of the update: " + payload);
            }
            finally { try { Directory.Delete(Path.GetDirectoryName(payload), true); } catch { } }
        }

        /// <summary>What the cmd.exe stand-in recorded past the given length of its log, read in the given code page.</summary>
        static string CmdRecord(long before, Encoding encoding)
        {
            string log = Environment.GetEnvironmentVariable("TORDANIA_CMD_LOG");
            byte[] all = File.Exists(log) ? File.ReadAllBytes(log) : new byte[0];
            return all.Length > before ? encoding.GetString(all, (int)before, all.Length - (int)before) : "";
        }

        [Fact]
        public async Task Exit_AfterConnectedSession_ClearsSystemProxyAndKillsCores()
        {
            using (var box = new Sandbox())
            {
                AppServices s = await box.SignedInAsync();
                string ours;
                try
                {
                    await Wait.Within(s.Cm.ConnectAsync());
                    Assert.True(s.Cm.State == TunnelState.Connected, "not connected: " + s.Cm.Message);
                    Assert.Equal(VpnMode.Proxy, s.Cm.Mode);
                    ours = (string)Machine.ProxySetting("ProxyServer");
                    Assert.NotEmpty(Machine.CoresOf(box));
                }
                finally
                {
                    // What Program does once the window is gone (HomeView's exit ends there too).
                    s.Cm.Shutdown();
                    InstallCleanup.OnAppExit();
                }
                // The registry is shared by everyone on this machine: another run may have set its own proxy since.
                Assert.False(1.Equals(Machine.ProxySetting("ProxyEnable")) && ours == (string)Machine.ProxySetting("ProxyServer"),
                    "the system proxy still points at our closed core");
                await Wait.Until(() => Machine.CoresOf(box).Length == 0, 10000);
            }
        }
    }
}
