using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using TordaNia.Core.Vpn;
using Xunit;

namespace TordaNia.Tests
{
    /// <summary>
    /// Connect / disconnect, locations, kill switch and the apps filter through the
    /// services as Program joins them: the real WindowsVpnEngine in system proxy mode (no TUN
    /// here), the xray stand-in beside the tests and the local "VPN servers" of stubs/start.sh.
    /// </summary>
    public class ConnectionJobsTests
    {
        const string DeadPort = ":21099|";   // the seed's node where nothing listens

        /// <summary>A check URL fetched the way a WinINet program would: through the system proxy.</summary>
        static async Task<int> ThroughSystemProxyAsync()
        {
            var handler = new HttpClientHandler { Proxy = new WebProxy("http://" + Machine.ProxySetting("ProxyServer"), false), UseProxy = true };
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) })
            {
                try { using (HttpResponseMessage r = await client.GetAsync(ConnectionManager.CheckUrls[0])) return (int)r.StatusCode; }
                catch { return -1; }
            }
        }

        static async Task NoCoresLeftAsync(Sandbox box)
        {
            try { await Wait.Until(() => Machine.CoresOf(box).Length == 0, 10000); }
            catch (TimeoutException) { Assert.Empty(Machine.CoresOf(box)); }
        }

        [Fact]
        public async Task ConnectDisconnect_AutoModeSetsSystemProxyAndMarksDeadNode()
        {
            using (var box = new Sandbox())
            {
                AppServices s = await box.SignedInAsync();
                ConnectionManager cm = s.Cm;
                try
                {
                    await Wait.Within(cm.ConnectAsync());
                    Assert.True(cm.State == TunnelState.Connected, "not connected: " + cm.Message);
                    Assert.Null(cm.Message);
                    Assert.Equal(VpnMode.Proxy, cm.Mode);
                    Assert.True(cm.LastDelayMs > 0, "no delay shown");
                    Assert.NotNull(cm.ConnectedAt);
                    Assert.DoesNotContain(DeadPort, cm.Current.Key);

                    // The dead node was probed in the batch and remembered as failed (saved).
                    var dead = cm.Groups.SelectMany(g => g.Nodes).Single(n => n.Key.Contains(DeadPort));
                    NodeStats stats = NodeMemory.Deserialize(s.Store.Get(ConnectionManager.KMemory, null))
                        .StatsFor(cm.NetworkId, dead.GroupKey, dead.Key);
                    Assert.True(stats != null && stats.FailStreak >= 1, "dead node not marked failed");

                    // System proxy mode: the registry points programs at the tunnel, and it carries traffic.
                    Assert.Equal(1, Machine.ProxySetting("ProxyEnable"));
                    Assert.StartsWith("127.0.0.1:", (string)Machine.ProxySetting("ProxyServer"));
                    Assert.Equal(204, await ThroughSystemProxyAsync());

                    await Wait.Within(cm.DisconnectAsync(), 20000);
                    Assert.Equal(TunnelState.Disconnected, cm.State);
                    Assert.Null(cm.Current);
                    Assert.Equal(0, Machine.ProxySetting("ProxyEnable"));
                    await NoCoresLeftAsync(box);
                }
                finally { cm.Shutdown(); }
                await NoCoresLeftAsync(box);
            }
        }

        [Fact]
        public async Task Locations_GroupPingsAndChoosingAGroupReconnectsToIt()
        {
            using (var box = new Sandbox())
            {
                AppServices s = await box.SignedInAsync();
                ConnectionManager cm = s.Cm;
                try
                {
                    await Wait.Within(cm.ConnectAsync());
                    Assert.True(cm.State == TunnelState.Connected, "not connected: " + cm.Message);

                    // Every seeded group has a live server, so each gets a ping (the sheet's labels).
                    await Wait.Within(cm.PingGroupsAsync(6));
                    Assert.NotEmpty(cm.Groups);
                    foreach (var g in cm.Groups)
                        Assert.True(cm.GetCachedGroupPing(g.Key) > 0, "no ping for " + g.Title);

                    // Russia is never picked by auto: choosing it must move the tunnel there.
                    var russia = cm.Groups.Single(g => g.Title.Contains("Россия"));
                    Assert.NotEqual(russia.Key, cm.Current.GroupKey);
                    await Wait.Within(cm.SelectGroupAsync(russia.Key));
                    Assert.Equal(TunnelState.Connected, cm.State);
                    Assert.Equal(russia.Key, cm.SelectedGroupKey);
                    Assert.Equal(russia.Key, s.Store.Get(ConnectionManager.KSelectedGroup, null));
                    Assert.Equal(russia.Key, cm.Current.GroupKey);
                    Assert.Equal(204, await ThroughSystemProxyAsync());

                    // Back to "Авто": it leaves the fixed group.
                    await Wait.Within(cm.SelectGroupAsync(ConnectionManager.AutoGroupKey));
                    Assert.Equal(TunnelState.Connected, cm.State);
                    Assert.True(cm.IsAuto);
                    Assert.NotEqual(russia.Key, cm.Current.GroupKey);
                }
                finally { cm.Shutdown(); }
                Assert.Equal(0, Machine.ProxySetting("ProxyEnable"));
                await NoCoresLeftAsync(box);
            }
        }

        [Fact]
        public async Task KillSwitch_NoWorkingServerHoldsGuardThatBlocksTraffic()
        {
            using (var box = new Sandbox())
            {
                // The subscription has run out; the saved list has only a server that is down.
                AppServices s = await box.SignedInAsync(activePlan: false);
                s.Store.Set(ConnectionManager.KSubscriptionBody,
                    "[{\"remarks\":\"🇳🇱 Нидерланды 2\",\"outbounds\":[{\"tag\":\"proxy\",\"protocol\":\"socks\"," +
                    "\"settings\":{\"servers\":[{\"address\":\"127.0.0.1\",\"port\":21099}]}}]}]");
                ConnectionManager cm = s.Cm;
                cm.HydrateFromCache();
                try
                {
                    // The settings switch: turning it on while disconnected starts a connect.
                    cm.KillSwitch = true;
                    Assert.True(s.Store.GetBool(ConnectionManager.KKillSwitch, false));
                    await Wait.Until(() => cm.IsGuard && cm.Message != null, 60000);
                    Assert.Equal(TunnelState.Connected, cm.State);
                    Assert.Contains("не удалось найти рабочий сервер", cm.Message);
                    Assert.Null(cm.LastDelayMs);
                    Assert.Null(cm.Current);
                    Assert.Equal(VpnMode.Proxy, cm.Mode);

                    // Programs are sent to the system proxy, and nothing gets through it.
                    Assert.Equal(1, Machine.ProxySetting("ProxyEnable"));
                    Assert.Equal(-1, await ThroughSystemProxyAsync());
                    Assert.Equal(-1, await cm.Engine.CheckAsync(ConnectionManager.CheckUrls[0], 5000));

                    // Turning it off while only the guard holds the network lets traffic go again.
                    cm.KillSwitch = false;
                    await Wait.Until(() => cm.State == TunnelState.Disconnected, 20000);
                    Assert.Equal(0, Machine.ProxySetting("ProxyEnable"));
                }
                finally { cm.Shutdown(); }
                await NoCoresLeftAsync(box);
            }
        }

        [Fact]
        public async Task AppsFilter_SavedListsReachTheEngineAndNeedTheTunnel()
        {
            using (var box = new Sandbox())
            {
                AppServices s = await box.SignedInAsync();
                ConnectionManager cm = s.Cm;
                try
                {
                    // "Только выбранные" saved as AppsPage saves it, applied while disconnected.
                    cm.SetAppFilterMode("include");
                    cm.SetIncludedApps(new[] { "Telegram.exe", "firefox" });
                    cm.SetExcludedApps(Enumerable.Empty<string>());
                    await Wait.Within(cm.ApplyAppFilterLiveAsync(), 20000);
                    Assert.Equal(new[] { "firefox.exe", "Telegram.exe" }, s.Engine.Filter.IncludedProcessNames.OrderBy(n => n));
                    Assert.Empty(s.Engine.Filter.ExcludedProcessNames);

                    // Saved: the next start applies it to its engine before anything connects.
                    AppServices restarted = box.Services();
                    Assert.Equal("include", restarted.Cm.AppFilterMode);
                    Assert.Equal(2, restarted.Engine.Filter.IncludedProcessNames.Count);

                    // Without the TUN a filter can't be honoured: connecting fails instead of
                    // leaving the picked apps on a system proxy.
                    await Wait.Within(cm.ConnectAsync());
                    Assert.Equal(TunnelState.Disconnected, cm.State);
                    Assert.Contains("полный туннель", cm.Message);
                    Assert.Equal(VpnMode.None, cm.Mode);
                    await NoCoresLeftAsync(box);

                    // "Мимо VPN": the exclude list replaces the include list on the engine.
                    cm.SetAppFilterMode("exclude");
                    cm.SetExcludedApps(new[] { "bank.exe" });
                    cm.SetIncludedApps(Enumerable.Empty<string>());
                    await Wait.Within(cm.ApplyAppFilterLiveAsync(), 20000);
                    Assert.Equal(new[] { "bank.exe" }, s.Engine.Filter.ExcludedProcessNames);
                    Assert.Empty(s.Engine.Filter.IncludedProcessNames);
                    Assert.Equal("exclude", box.Services().Cm.AppFilterMode);
                }
                finally { cm.Shutdown(); }
                await NoCoresLeftAsync(box);
            }
        }
    }
}
