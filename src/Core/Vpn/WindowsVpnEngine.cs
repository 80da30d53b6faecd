/*
 * Runs the local Xray proxy for the connected node and routes traffic into it, either through a
 * TUN driven by a helper client or by pointing the system HTTP proxy at Xray's HTTP port. _mode
 * records which of these is up. Start, stop, blackhole and reapply all hold _lock, so the mode and
 * the blackhole flag change only one call at a time. Probing and tunnelled fetches use their own
 * Xray instances, each behind its own semaphore, so they never disturb the main instance. A
 * blackhole stops Xray while leaving the TUN or the system proxy in place, so traffic has nowhere
 * to go instead of leaving unprotected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using TordaNia.Core.Nodes;
using TordaNia.Core.Storage;
using TordaNia.Core.Vpn;

namespace TordaNia.Core.Vpn
{
    internal sealed class WindowsVpnEngine : IVpnEngine
    {
        /// <summary>
        /// The stored value is read back as "proxy" only on a case-insensitive match; anything
        /// else, including no value, means "tun".
        /// </summary>
        public const string KPreferredMode = "vpn_preferred_mode";  // "tun" | "proxy"

        private readonly KvStore _store;
        /// <summary>
        /// Chosen once in the constructor and kept for the engine's lifetime, so the system proxy
        /// and every TUN request keep pointing at the same ports across reconnects.
        /// </summary>
        private readonly int _socksPort, _httpPort;
        private VpnMode _mode = VpnMode.None;
        /// <summary>
        /// Set only by EnableSystemProxy, so DisableSystemProxy leaves alone a proxy setting this
        /// engine never made.
        /// </summary>
        private bool _proxySet;
        /// <summary>
        /// True while Xray is stopped and traffic is held back; CheckAsync reports failure during
        /// this time, and StartAsync and ReapplyTransportAsync use it to decide what to request
        /// from the TUN.
        /// </summary>
        private bool _blackhole;
        private readonly XrayProcess _xray = new XrayProcess();
        private readonly XrayProcess _probeXray = new XrayProcess();
        /// <summary>
        /// Used only by FetchThroughNodeAsync and guarded by _fetchLock, because this single
        /// instance can serve one fetch at a time.
        /// </summary>
        private readonly XrayProcess _fetchXray = new XrayProcess();
        private readonly SemaphoreSlim _fetchLock = new SemaphoreSlim(1, 1);
        private readonly TunHelperClient _tun = new TunHelperClient();
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes ProbeAsync runs, since they all share _probeXray.
        /// </summary>
        private readonly SemaphoreSlim _probeLock = new SemaphoreSlim(1, 1);
        private readonly JavaScriptSerializer _ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private AppFilterOptions _filter = AppFilterOptions.Empty;
        private List<string> _directDomains = new List<string>();

        public WindowsVpnEngine(KvStore store)
        {
            _store = store;
            var ports = FreePorts(2);
            _socksPort = ports[0]; _httpPort = ports[1];
        }

        public VpnMode Mode => _mode;
        public bool TransportActive => _mode != VpnMode.None;
        // Whether the user refused the elevation prompt for the tunnel.
        public bool ElevationDeclined => _tun.Declined;
        public AppFilterOptions Filter => _filter;

        public string PreferredMode
        {
            get
            {
                string v = _store.Get(KPreferredMode, "tun");
                return string.Equals(v, "proxy", StringComparison.OrdinalIgnoreCase) ? "proxy" : "tun";
            }
            // The setter compares case-sensitively, so only exactly "proxy" is stored as proxy and
            // every other value becomes "tun".
            set { _store.Set(KPreferredMode, value == "proxy" ? "proxy" : "tun"); }
        }

        public static bool TunAvailable()
        {
            // The TUN needs both sing-box and wintun.dll, which may sit either at the app-data
            // path or beside the executable.
            return SingBoxProcess.Available()
                && (File.Exists(AppPaths.WintunDll) ||
                    File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wintun.dll")));
        }

        public void SetAppFilter(AppFilterOptions filter)
        {
            // Takes effect on the next TUN request; an already running tunnel keeps the old filter
            // until ReapplyTransportAsync or a restart.
            _filter = (filter ?? AppFilterOptions.Empty).Normalize();
        }

        public void SetDirectDomains(IEnumerable<string> domains)
        {
            // For example " Example.com", "example.com " and "" end up as one entry,
            // "example.com".
            _directDomains = (domains ?? Enumerable.Empty<string>())
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d.Trim().ToLowerInvariant())
                .Distinct()
                .ToList();
        }

        // ------------------------------------------------------------------

        public async Task StartAsync(string nodeConfigJson)
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                var cfg = (Dictionary<string, object>)_ser.DeserializeObject(nodeConfigJson);
                // The node config is expected to deserialize to a JSON object; any other shape
                // makes the cast throw before Xray is touched.
                string xrayConfig = XrayConfigBuilder.BuildProxy(cfg, _socksPort, _httpPort);

                await _xray.StartAsync(xrayConfig, startupGraceMs: 400).ConfigureAwait(false);

                // Once a transport exists, a reconnect only swaps the node inside Xray; the TUN or
                // system proxy already points at the fixed ports.
                if (_mode == VpnMode.Tun)
                {
                    // A blackhole left the TUN standing; the real node is
                    // back, so re-tun it.
                    if (_blackhole)
                    {
                        await _tun.StartTunAsync(Request(false)).ConfigureAwait(false);
                        _blackhole = false;
                    }
                    return;
                }
                if (_mode == VpnMode.Proxy)
                {
                    // Reconnect while proxy-mode: the system proxy already
                    // points at the HTTP port, which now serves the new node.
                    _blackhole = false;
                    return;
                }
                // Reached only from mode None, the first start after a stop.
                await EstablishTransportAsync(false).ConfigureAwait(false);
            }
            finally { _lock.Release(); }
        }

        public async Task StopAsync()
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _xray.StopAsync().ConfigureAwait(false);
                // The TUN is stopped only in Tun mode, while DisableSystemProxy runs every time
                // and does nothing when no proxy was set.
                if (_mode == VpnMode.Tun) await _tun.StopTunAsync().ConfigureAwait(false);
                DisableSystemProxy();
                _mode = VpnMode.None;
                _blackhole = false;
            }
            finally { _lock.Release(); }
        }

        public async Task StartBlackholeAsync()
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Stopping Xray is the blackhole itself: whatever still points at the local ports
                // now fails to connect.
                await _xray.StopAsync().ConfigureAwait(false);
                if (_mode == VpnMode.Proxy)
                {
                    // A proxy-mode blackhole also tries to raise the TUN:
                    // apps that ignore the system proxy would otherwise go
                    // out unprotected.
                    DisableSystemProxy();
                    _mode = VpnMode.None;
                }
                if (_mode == VpnMode.Tun)
                    await _tun.StartTunAsync(Request(blackhole: true)).ConfigureAwait(false);
                else
                    await ForceTunBlackholeAsync().ConfigureAwait(false);
                _blackhole = true;
            }
            finally { _lock.Release(); }
        }

        private async Task ForceTunBlackholeAsync()
        {
            // Any TUN failure here is swallowed, because a blackhole must end up in some mode
            // rather than throw.
            if (TunAvailable() && !_tun.Declined)
            {
                try
                {
                    await _tun.StartTunAsync(Request(blackhole: true)).ConfigureAwait(false);
                    DisableSystemProxy();
                    _mode = VpnMode.Tun;
                    return;
                }
                catch (ElevationDeclinedException) { }
                catch (VpnFatalException) { }
                catch { }
            }
            // Fallback: the system proxy is pointed at the HTTP port while Xray is stopped, so
            // proxy-aware traffic fails instead of going direct.
            EnableSystemProxy();
            _mode = VpnMode.Proxy;
        }

        /// <summary>
        /// Re-establish the transport in the mode the filter wants.
        /// </summary>
        public async Task ReapplyTransportAsync()
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                // With no transport there is nothing to reapply; the next StartAsync chooses a
                // mode.
                if (_mode == VpnMode.None) return;

                bool wantTun = WantTun();
                if (_mode == VpnMode.Tun && wantTun)
                {
                    // Restarting the TUN with a fresh request picks up changed filters, direct
                    // domains and DNS, and keeps the blackhole state.
                    await _tun.StartTunAsync(Request(_blackhole)).ConfigureAwait(false);
                    return;
                }
                if (_mode == VpnMode.Tun && !wantTun)
                {
                    // The tunnel is no longer wanted: drop back to the proxy.
                    await _tun.StopTunAsync().ConfigureAwait(false);
                    EnableSystemProxy();
                    _mode = VpnMode.Proxy;
                    return;
                }
                // Proxy mode with no TUN wanted, or with elevation already declined, is left as it
                // is.
                if (_mode == VpnMode.Proxy && wantTun && !_tun.Declined)
                    await EstablishTransportAsync(_blackhole).ConfigureAwait(false);
            }
            finally { _lock.Release(); }
        }

        private bool WantTun()
        {
            if (!TunAvailable()) return false;
            // Any app filter forces the TUN whatever the stored preference says, because filtering
            // by process needs the tunnel.
            return _filter.HasFilters || PreferredMode == "tun";
        }

        /// <summary>
        /// Pick the best mechanism the situation allows: the TUN when it is
        /// wanted and available, otherwise the system HTTP proxy.
        /// </summary>
        private async Task EstablishTransportAsync(bool blackhole)
        {
            // With filters, every TUN failure becomes a VpnFatalException and the mode stays
            // unchanged; without filters, the failure falls through to the system proxy.
            if (WantTun() && !_tun.Declined)
            {
                try
                {
                    await _tun.StartTunAsync(Request(blackhole)).ConfigureAwait(false);
                    DisableSystemProxy();
                    _mode = VpnMode.Tun;
                    return;
                }
                catch (ElevationDeclinedException)
                {
                    // An app filter cannot work without the tunnel.
                    if (_filter.HasFilters)
                        throw new VpnFatalException(
                            "Для выбора приложений нужен полный туннель — разрешите запрос администратора.");
                }
                catch (VpnFatalException)
                {
                    if (_filter.HasFilters) throw;
                }
                catch (Exception ex)
                {
                    // With a filter, falling back to the proxy would leave the
                    // picked apps unprotected. Surface it instead.
                    if (_filter.HasFilters)
                        throw new VpnFatalException(ex.Message);
                }
            }

            // Reached when the TUN was not wanted, was unavailable or declined, or failed; with
            // filters, no proxy fallback is allowed.
            if (_filter.HasFilters)
                throw new VpnFatalException(
                    "Для выбора приложений нужен полный туннель — разрешите запрос администратора.");

            EnableSystemProxy();
            _mode = VpnMode.Proxy;
        }

        private TunRequest Request(bool blackhole)
        {
            // The lists are copied, so later filter or domain changes do not alter a request
            // already handed to the helper.
            return new TunRequest
            {
                SocksPort = _socksPort,
                Blackhole = blackhole,
                Included = new List<string>(_filter.IncludedProcessNames),
                Excluded = new List<string>(_filter.ExcludedProcessNames),
                DirectDomains = new List<string>(_directDomains),
                LocalDns = NetworkIdentity.SystemDnsIpv4(),
            };
        }

        private void EnableSystemProxy()
        {
            SystemProxy.Enable("127.0.0.1:" + _httpPort);
            _proxySet = true;
        }

        private void DisableSystemProxy()
        {
            if (!_proxySet) return;
            // Errors are ignored and the flag is cleared anyway, so a failed disable is not
            // retried on the next call.
            try { SystemProxy.Disable(); } catch { }
            _proxySet = false;
        }

        // ------------------------------------------------------------------

        public async Task<int> CheckAsync(string url, int timeoutMs)
        {
            // -1 matches HttpViaProxyAsync's failure value, so callers treat no Xray and a
            // blackhole the same as an unreachable node.
            if (!_xray.IsRunning) return -1;
            if (_blackhole) return -1;
            return await HttpViaProxyAsync(_httpPort, url, timeoutMs).ConfigureAwait(false);
        }

        public async Task<Dictionary<int, int>> ProbeAsync(
            IList<ServerNode> nodes, string url, int timeoutMs)
        {
            // Keyed by node index and holding only nodes whose probe succeeded; for example, three
            // nodes where the second fails give {0: rtt0, 2: rtt2}.
            var result = new Dictionary<int, int>();
            if (nodes == null || nodes.Count == 0) return result;

            // One probe run at a time.
            await _probeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                try
                {
                    // One port per node, in order, so node i's inbound listens on ports[i].
                    var ports = FreePorts(nodes.Count);
                    string config = XrayConfigBuilder.BuildProbe(
                        nodes.Select(n => n.Config).ToList(), ports,
                        NetworkIdentity.PhysicalInterfaceName());
                    bool startFailed = false;
                    try
                    {
                        await _probeXray.StartAsync(config, startupGraceMs: 800).ConfigureAwait(false);
                    }
                    catch (VpnFatalException) { throw; }
                    catch
                    {
                        // One engine for all of them failed to come up, as it
                        // does whenever one node in the list is broken.
                        startFailed = true;
                    }

                    if (startFailed)
                    {
                        // A single node has nothing to isolate.
                        if (nodes.Count == 1) return result;
                        // Each node then gets its own Xray, so one broken config costs only its
                        // own entry.
                        return await ProbeIndividuallyAsync(nodes, url, timeoutMs).ConfigureAwait(false);
                    }

                    var tasks = new List<Task<int>>();
                    for (int i = 0; i < nodes.Count; i++)
                        tasks.Add(HttpViaProxyAsync(ports[i], url, timeoutMs));
                    var rtts = await Task.WhenAll(tasks).ConfigureAwait(false);
                    for (int i = 0; i < rtts.Length; i++)
                        if (rtts[i] > 0) result[i] = rtts[i];
                    return result;
                }
                finally
                {
                    // The shared probe instance is stopped on every exit, including the per-node
                    // fallback and a rethrown fatal error.
                    try { await _probeXray.StopAsync().ConfigureAwait(false); }
                    catch { }
                }
            }
            finally { _probeLock.Release(); }
        }

        private static async Task<Dictionary<int, int>> ProbeIndividuallyAsync(
            IList<ServerNode> nodes, string url, int timeoutMs)
        {
            var result = new Dictionary<int, int>();
            // All nodes are probed at once, each with its own process and port, and any failure
            // just leaves that index out.
            await Task.WhenAll(nodes.Select(async (node, i) =>
            {
                var proc = new XrayProcess();
                try
                {
                    int port = FreePorts(1)[0];
                    string cfg = XrayConfigBuilder.BuildProbe(
                        new List<Dictionary<string, object>> { node.Config }, new List<int> { port },
                        NetworkIdentity.PhysicalInterfaceName());
                    await proc.StartAsync(cfg, startupGraceMs: 800).ConfigureAwait(false);
                    int rtt = await HttpViaProxyAsync(port, url, timeoutMs).ConfigureAwait(false);
                    // The lock is needed because the lambdas finish concurrently and Dictionary is
                    // not thread-safe.
                    if (rtt > 0) lock (result) result[i] = rtt;
                }
                catch { }
                finally
                {
                    try { await proc.StopAsync().ConfigureAwait(false); } catch { }
                }
            })).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Time a single HTTP request through an Xray inbound. Returns the
        /// elapsed milliseconds, or -1 on failure.
        /// </summary>
        private static async Task<int> HttpViaProxyAsync(int port, string url, int timeoutMs)
        {
            try
            {
                var handler = new HttpClientHandler
                {
                    Proxy = new WebProxy("http://127.0.0.1:" + port, false),
                    UseProxy = true,
                    UseDefaultCredentials = false,
                    UseCookies = false,
                    AllowAutoRedirect = false,
                };
                using (var client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromMilliseconds(timeoutMs)
                })
                {
                    var sw = Stopwatch.StartNew();
                    // ResponseHeadersRead stops the clock at the headers, so body size does not
                    // count toward the time.
                    using (var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
                        .ConfigureAwait(false))
                    {
                        sw.Stop();
                        int code = (int)resp.StatusCode;
                        // Redirects are not followed, so a 3xx counts as success; Math.Max turns a
                        // 0 ms response into 1, because callers treat only positive values as
                        // success.
                        return (code >= 200 && code < 400) ? Math.Max(1, (int)sw.ElapsedMilliseconds) : -1;
                    }
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Runs a fetch through a temporary local Xray instance for one node.
        /// The fetch receives the local proxy address. Returns null when no
        /// transport may be stood up or the node does not start.
        /// </summary>
        public async Task<string> FetchThroughNodeAsync(
            ServerNode node, Func<string, Task<string>> fetch)
        {
            if (node == null || node.Config == null || fetch == null) return null;

            await _fetchLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // A transport that came up while this was queued wins.
                if (TransportActive || _mode != VpnMode.None) return null;

                int port = FreePorts(1)[0];
                string cfg = XrayConfigBuilder.BuildProbe(
                    new List<Dictionary<string, object>> { node.Config },
                    new List<int> { port },
                    NetworkIdentity.PhysicalInterfaceName());
                try
                {
                    // A node that won't stand up is one node down.
                    await _fetchXray.StartAsync(cfg, startupGraceMs: 500).ConfigureAwait(false);
                }
                catch
                {
                    try { await _fetchXray.StopAsync().ConfigureAwait(false); }
                    catch { }
                    return null;
                }
                try
                {
                    // Exceptions from the fetch, such as a server verdict, propagate to the caller
                    // after the instance is stopped.
                    return await fetch("http://127.0.0.1:" + port).ConfigureAwait(false);
                }
                finally
                {
                    // Every exit path stops the temporary instance.
                    try { await _fetchXray.StopAsync().ConfigureAwait(false); }
                    catch { }
                }
            }
            finally { _fetchLock.Release(); }
        }

        public void Shutdown()
        {
            // Each step is isolated and run synchronously, so one failing stop does not skip the
            // helper exit or the other instances.
            try { StopAsync().GetAwaiter().GetResult(); } catch { }
            try { _probeXray.StopAsync().GetAwaiter().GetResult(); } catch { }
            try { _fetchXray.StopAsync().GetAwaiter().GetResult(); } catch { }
            try { _tun.Exit(); } catch { }
        }

        private static List<int> FreePorts(int count)
        {
            // Test-binding can't catch a port taken by someone else between
            // the release and Xray's own bind.
            var held = new List<TcpListener>();
            var ports = new List<int>();
            try
            {
                // All listeners stay bound until the loop ends, so the OS cannot hand out the same
                // port twice within one call; for example, a count of 2 gives two distinct
                // loopback ports.
                for (int i = 0; i < count; i++)
                {
                    var l = new TcpListener(IPAddress.Loopback, 0);
                    l.Start();
                    held.Add(l);
                    ports.Add(((IPEndPoint)l.LocalEndpoint).Port);
                }
            }
            finally { foreach (var l in held) { try { l.Stop(); } catch { } } }
            return ports;
        }
    }
}
