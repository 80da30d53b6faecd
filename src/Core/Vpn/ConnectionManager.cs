/*
 * Keeps a VPN tunnel up by choosing server nodes from a subscription, starting them through
 * IVpnEngine and confirming traffic through check URLs. Success and failure history is kept per
 * network in a KvStore. Public calls such as ConnectAsync, SelectGroupAsync, DisconnectAsync and
 * the KillSwitch setter only express intent. Real attempts go through ConnectWithAsync, which
 * bumps the shared _epoch and waits on _gate, so a newer intent makes older attempts stand down.
 * Each attempt builds a Plan of ordered nodes, probes them in batches and tries them one by one. A
 * timer watchdog and network-change events then recheck the tunnel, and with the kill switch on a
 * blackhole guard holds the network while no live node exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TordaNia.Core.Nodes;

namespace TordaNia.Core.Vpn
{
    internal sealed class ConnectionManager
    {
        /// <summary>
        /// Pseudo-group keys stored under KSelectedGroup. They match no subscription group, so
        /// IsAuto treats them as automatic selection. AutoYoutubeGroupKey stays in effect only
        /// while the no-ads feature flag is on.
        /// </summary>
        public const string AutoGroupKey = "auto";
        public const string AutoYoutubeGroupKey = "auto_youtube";

        /// <summary>
        /// Keys into KvStore, read in the constructor and rewritten by the setters. Renaming one
        /// leaves the value stored under the old key unread.
        /// </summary>
        public const string KMemory = "vpn_node_memory_v3";
        public const string KSubscriptionBody = "vpn_subscription_body_v1";
        public const string KSelectedGroup = "vpn_selected_group";
        public const string KAutoConnect = "vpn_auto_connect";
        public const string KKillSwitch = "vpn_kill_switch";
        public const string KExcludedApps = "vpn_excluded_apps"; // json-массив имён процессов
        public const string KIncludedApps = "vpn_included_apps";
        public const string KAppFilterMode = "vpn_app_filter_mode"; // exclude | include

        // Проверяем серверы пачками, а не по одному.
        private const int ProbeBatch = 12;

        // Пинг не выше порога — сервер «достаточно хорош», дальше не проверяем.
        private const int GoodEnoughPingMs = 120;
        /// <summary>
        /// ProbeTimeoutMs bounds each batch probe and CheckTimeoutMs each traffic check through a
        /// started tunnel. CheckTunnelAsync can run up to two checks, one per URL.
        /// PinProbeTimeoutMs bounds the single pre-probe of Plan.First.
        /// </summary>
        private const int ProbeTimeoutMs = 6000;
        private const int CheckTimeoutMs = 8000;
        private const int PinProbeTimeoutMs = 4000;

        // Адреса проверки трафика через тоннель: второй — запасной.
        public static readonly string[] CheckUrls =
        {
            "https://www.gstatic.com/generate_204",
            "https://cp.cloudflare.com/generate_204",
        };

        // Интервал проверки живучести подключённого узла.
        private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(15);
        // Перепроверяем не сразу: сервер мог просто моргнуть — ложная смена = обрыв.
        private static readonly TimeSpan RecheckDelay = TimeSpan.FromSeconds(3);

        /// <summary>
        /// _loadRanking may be null; ranking is then treated as ready and never requested.
        /// </summary>
        private readonly IVpnEngine _engine;
        private readonly KvStore _store;
        private readonly SubscriptionLoader _loadSubscription;
        /// <summary>
        /// Used to tell a dead server from a dead connection. The pre-probe, the post-start traffic
        /// check and the watchdog only mark a node failed when this reports connectivity.
        /// </summary>
        private readonly InternetCheck _hasInternet;
        private readonly RankingLoader _loadRanking;
        /// <summary>
        /// Copied once; appended to the subscription host names each time SetGroups pushes the
        /// direct-domain list to the engine.
        /// </summary>
        private readonly List<string> _extraDirectDomains;

        /// <summary>
        /// Turns node.Config into the string handed to StartAsync. MaxJsonLength is raised so large
        /// configs are not rejected by the serializer's size limit.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _ser =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Lets one ConnectWithLockedAsync run at a time. Queued attempts that lost the epoch race
        /// take the lock only to release it at once.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Per-network node history: ordering, pins, last used group and failures. It is pruned on
        /// load and written back by SaveMemory after each attempt.
        /// </summary>
        private NodeMemory _memory;
        private List<ServerGroup> _groups = new List<ServerGroup>();
        private string _selectedGroupKey;
        private ServerNode _current;
        private TunnelState _state = TunnelState.Disconnected;
        private string _message;
        private string _progress;
        /// <summary>
        /// Last measured traffic-check delay. It is exposed through LastDelayMs only while a real
        /// node, not the guard, is connected.
        /// </summary>
        private int? _delayMs;
        private DateTime? _connectedAt;
        /// <summary>
        /// Set only inside the gate and cleared in its finally. It makes ConnectAsync and
        /// HealthCheckAsync return early rather than overlap an attempt.
        /// </summary>
        private bool _busy;          // идёт подключение/переключение
        private bool _preparing;     // фаза подготовки Connect() (обновить подписку, ранжирование и т.д.)
        private bool _checking;      // идёт проверка живучести (не наслаивать друг на друга)
        private bool _killSwitch;
        private bool _guard;         // «блокировка» сейчас держит сеть (нет живого сервера) — авто-возобновим
        private bool _userStop;      // пользователь сам отключил — не возобновлять «блокировку»
        private bool _loadingServers;
        private bool _pingingGroups;
        // Поколение попытки: новое подключение или отключение отменяет идущее.
        private int _epoch;
        private Timer _watchdog;
        /// <summary>
        /// Best recent probe per group key, in ms, written by PingGroupsAsync and ProbeAllAsync. A
        /// group with no live node in the latest probe is removed, so no stale value is kept.
        /// </summary>
        private readonly Dictionary<string, int> _groupPingMs =
            new Dictionary<string, int>(StringComparer.Ordinal);

        private HashSet<string> _excluded;   // имена процессов; в режиме exclude — из тоннеля, в include — только они
        private HashSet<string> _included;
        private string _filterMode;          // exclude | include
        private bool _preferLte;
        /// <summary>
        /// Current network id. OnNetworkChanged ignores the value "unknown", so a transient unknown
        /// reading never replaces a real id.
        /// </summary>
        private string _network = "unknown";
        /// <summary>
        /// Ranking hosts, lowercased and deduplicated by Clean. An empty list means ranking gives
        /// no preference.
        /// </summary>
        private List<string> _recommendedHosts = new List<string>();
        private List<string> _youtubeNoAdsHosts = new List<string>();
        private string _networkHint;
        /// <summary>
        /// True only after the last refresh parsed at least one node and cached the body.
        /// </summary>
        private bool _lastRefreshOk;
        private bool _rankingReady;
        private Task _rankingLoad;                 // выполняющийся/последний вызов ranking API
        private bool _rankingReloadPending;        // после запуска пришла новая сеть — нужен ещё один запрос

        /// <summary>
        /// Restores persisted state in a fixed order: memory, selected group, kill switch, app
        /// lists and filter mode. Then the filter goes to the engine and the cached servers are
        /// loaded, so both exist before any connect. The ranking prefetch starts without being
        /// awaited, and the network-change handler is attached last.
        /// </summary>
        public ConnectionManager(
            IVpnEngine engine,
            KvStore store,
            SubscriptionLoader loadSubscription,
            InternetCheck hasInternet,
            RankingLoader loadRanking = null,
            IEnumerable<string> extraDirectDomains = null)
        {
            _engine = engine;
            _store = store;
            _loadSubscription = loadSubscription;
            _hasInternet = hasInternet;
            _loadRanking = loadRanking;
            _extraDirectDomains = (extraDirectDomains ?? Enumerable.Empty<string>()).ToList();

            // Deserialize receives null on first run. Pruning with the current time drops aged
            // entries before anything reads the memory.
            _memory = NodeMemory.Deserialize(_store.Get(KMemory, null));
            _memory.Prune(NowMs());
            _selectedGroupKey = _store.Get(KSelectedGroup, null);
            // A stored no-ads auto key is downgraded while the feature is off. The downgrade is
            // written back so it persists.
            if (_selectedGroupKey == AutoYoutubeGroupKey && !YoutubeNoAdsEnabled)
            {
                _selectedGroupKey = AutoGroupKey;
                _store.Set(KSelectedGroup, AutoGroupKey);
            }
            _killSwitch = _store.GetBool(KKillSwitch, false);
            _excluded = DecodeSet(_store.Get(KExcludedApps, null));
            _included = DecodeSet(_store.Get(KIncludedApps, null));
            // Any stored value other than exactly "include", null or different case included,
            // becomes "exclude".
            _filterMode = _store.Get(KAppFilterMode, "exclude") == "include" ? "include" : "exclude";
            _network = NetworkIdentity.Current();
            ApplyFilterToEngine();

            // Groups come from the cached subscription body, so a list exists before any network
            // call.
            HydrateFromCache();
            StartRankingPrefetch();

            // NetworkAddressChanged is raised on a system thread, so OnNetworkChanged runs outside
            // any UI context.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (s, e) => OnNetworkChanged();
        }

        public event StatusChangedHandler StatusChanged;

        public TelemetrySink OnTelemetry { get; set; }

        public TunnelState State { get { return _state; } }
        public IVpnEngine Engine { get { return _engine; } }
        public VpnMode Mode { get { return _engine.Mode; } }
        public string Message { get { return _message; } }
        public string Progress { get { return _progress; } }
        public ServerNode Current { get { return _current; } }
        public bool HasYoutubeNoAdsHosts { get { return _youtubeNoAdsHosts.Count > 0; } }
        /// <summary>
        /// Hidden while the guard holds the network, because then no node is being measured and
        /// _delayMs may still hold an older node's value.
        /// </summary>
        public int? LastDelayMs
        {
            get { return _state == TunnelState.Connected && !_guard ? _delayMs : null; }
        }
        public DateTime? ConnectedAt
        {
            get { return _state == TunnelState.Connected ? _connectedAt : null; }
        }
        public bool LoadingServers { get { return _loadingServers; } }
        public bool LastRefreshOk { get { return _lastRefreshOk; } }
        public string NetworkHint { get { return _networkHint; } }
        public bool PingingGroups { get { return _pingingGroups; } }
        public bool ElevationDeclined { get { return _engine.ElevationDeclined; } }
        public string NetworkId { get { return _network; } }
        /// <summary>
        /// The guard also reports Connected. This flag lets callers tell the blackhole from a real
        /// tunnel.
        /// </summary>
        public bool IsGuard { get { return _guard && _state == TunnelState.Connected; } }

        /// <summary>
        /// A stored fixed key is reported only while that group exists. Otherwise one of the two
        /// auto keys is reported. For example, a stored key whose group left the subscription reads
        /// back as "auto" unless the no-ads auto key is stored and enabled.
        /// </summary>
        public string SelectedGroupKey
        {
            get
            {
                if (!IsAuto) return _selectedGroupKey;
                return IsAutoYoutube ? AutoYoutubeGroupKey : AutoGroupKey;
            }
        }

        public bool YoutubeNoAdsEnabled
        {
            // The feature flag is stored as "1" or "0". A missing key or any other value reads as
            // off.
            get { return (_store.Get("client_feature_youtube_no_ads", "0") ?? "0") == "1"; }
        }

        public bool IsAutoYoutube
        {
            get { return YoutubeNoAdsEnabled && _selectedGroupKey == AutoYoutubeGroupKey; }
        }

        public bool IsAuto
        {
            // Also true when the stored key names no current group. A stale fixed choice therefore
            // falls back to automatic selection without the store being rewritten.
            get { return _selectedGroupKey == null || _selectedGroupKey == AutoGroupKey || _selectedGroupKey == AutoYoutubeGroupKey || FixedGroup == null; }
        }

        public IReadOnlyList<ServerGroup> Groups
        {
            // With the feature off, no-ads groups are left out of the returned list, which is
            // built anew on each read. _groups itself still holds them.
            get { return YoutubeNoAdsEnabled ? _groups : _groups.Where(g => !ServerNodes.IsYoutubeNoAdsGroup(g.Title)).ToList(); }
        }

        /// <summary>
        /// The flag and, when turning off, the selection fix-up are always written. StatusChanged
        /// fires only when the flag actually changed.
        /// </summary>
        public void SetYoutubeNoAdsEnabled(bool on)
        {
            bool was = YoutubeNoAdsEnabled;
            _store.Set("client_feature_youtube_no_ads", on ? "1" : "0");
            if (!on && _selectedGroupKey == AutoYoutubeGroupKey)
            {
                _selectedGroupKey = AutoGroupKey;
                _store.Set(KSelectedGroup, AutoGroupKey);
            }
            if (was != on) Raise();
        }

        public ServerGroup SelectedGroup { get { return IsAuto ? null : FixedGroup; } }

        public ServerGroup DisplayGroup
        {
            get
            {
                // Индикатор = группа подключённого сервера; иначе — группа выбора.
                string key = _current != null ? _current.GroupKey
                           : SelectedGroup != null ? SelectedGroup.Key
                           : _memory.LastGroupFor(_network);
                // Returns null when the key is null or not among current groups, for example after
                // the subscription drops the group of the last-used server.
                return GroupByKey(key);
            }
        }

        private ServerGroup FixedGroup { get { return GroupByKey(_selectedGroupKey); } }

        /// <summary>
        /// Linear search; if two groups share a key, the first one in subscription order wins.
        /// </summary>
        private ServerGroup GroupByKey(string key)
        {
            if (key == null) return null;
            return _groups.FirstOrDefault(g => g.Key == key);
        }

        public bool KillSwitch
        {
            get { return _killSwitch; }
            // Turning on while disconnected starts a connect, which engages the guard before
            // trying nodes. Turning off while only the guard holds the network disconnects fully.
            // Neither returned task is awaited by the setter.
            set
            {
                if (_killSwitch == value) return;
                _killSwitch = value;
                _store.SetBool(KKillSwitch, value);
                Raise();
                if (value && _state == TunnelState.Disconnected) ConnectAsync();
                else if (!value && _guard) DisconnectAsync();
            }
        }

        public bool AutoConnect
        {
            get { return _store.GetBool(KAutoConnect, false); }
            // Stored flag only; nothing in this class acts on it.
            set { _store.SetBool(KAutoConnect, value); Raise(); }
        }

        public IReadOnlyCollection<string> ExcludedApps { get { return _excluded; } }
        public IReadOnlyCollection<string> IncludedApps { get { return _included; } }
        public string AppFilterMode { get { return _filterMode; } }
        /// <summary>
        /// Counts only the list that belongs to the active mode. A filled include list does not
        /// count while the mode is exclude.
        /// </summary>
        public bool HasAppFilter { get { return _filterMode == "include" ? _included.Count > 0 : _excluded.Count > 0; } }

        /// <summary>
        /// "include" is matched case-insensitively; anything else, null included, means exclude.
        /// Only the engine options are updated here; ApplyAppFilterLiveAsync is what reapplies a
        /// running transport.
        /// </summary>
        public void SetAppFilterMode(string mode)
        {
            _filterMode = string.Equals(mode, "include", StringComparison.OrdinalIgnoreCase) ? "include" : "exclude";
            _store.Set(KAppFilterMode, _filterMode);
            ApplyFilterToEngine();
            Raise();
        }

        public void SetExcludedApps(IEnumerable<string> names)
        {
            // Names compare case-insensitively, so entries that differ only in case collapse into
            // one. A null argument clears the list.
            _excluded = new HashSet<string>(names ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // EncodeSet sorts the names, so the same set always stores the same JSON.
            _store.Set(KExcludedApps, EncodeSet(_excluded));
            ApplyFilterToEngine();
            Raise();
        }

        public void SetIncludedApps(IEnumerable<string> names)
        {
            _included = new HashSet<string>(names ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _store.Set(KIncludedApps, EncodeSet(_included));
            ApplyFilterToEngine();
            Raise();
        }

        /// <summary>Применить список на лету: заново поднять маршрутизацию (без ожидания живого сервера).</summary>
        public async Task ApplyAppFilterLiveAsync()
        {
            // Options reach the engine even with no running transport, so the next start uses
            // them.
            ApplyFilterToEngine();
            if (!_engine.TransportActive) return;
            try
            {
                await _engine.ReapplyTransportAsync().ConfigureAwait(false);
                Emit("app_filter_reload", detail: _filterMode);
            }
            // AppsPage keeps the page open and says why when applying fails, so the error goes on.
            catch (Exception ex) { _message = ex.Message; Raise(); throw; }
            Raise();
        }

        /// <summary>
        /// Unlike ApplyAppFilterLiveAsync, a failure here is only kept as the status message and
        /// not rethrown.
        /// </summary>
        public async Task ApplyModeLiveAsync()
        {
            if (!_engine.TransportActive)
            {
                Raise();
                return;
            }
            try { await _engine.ReapplyTransportAsync().ConfigureAwait(false); }
            catch (Exception ex) { _message = ex.Message; }
            Raise();
        }

        /// <summary>
        /// A fresh options object carries only the list for the current mode. The other list
        /// property stays at its default, so switching modes drops the old list from the engine.
        /// </summary>
        private void ApplyFilterToEngine()
        {
            var opts = new AppFilterOptions();
            if (_filterMode == "include")
                opts.IncludedProcessNames = _included.ToList();
            else
                opts.ExcludedProcessNames = _excluded.ToList();
            _engine.SetAppFilter(opts);
        }

        /// <summary>
        /// Connecting counts as on, so toggling during an attempt cancels it through
        /// DisconnectAsync. Disconnecting and Disconnected both lead to ConnectAsync.
        /// </summary>
        public Task ToggleAsync()
        {
            return _state == TunnelState.Connected || _state == TunnelState.Connecting ? DisconnectAsync() : ConnectAsync();
        }

        // ── Подключение / отключение ────────────────────────────────────

        public async Task ConnectAsync()
        {
            // _preparing covers the refresh and ranking phase before the gate. Together with _busy
            // it turns repeated taps into no-ops instead of queued attempts.
            if (_busy || _preparing) return;

            _userStop = false;            // пользователь снова хочет в сеть
            _preparing = true;
            // The epoch is captured but not bumped here. DisconnectAsync bumps it, and so does the
            // ConnectWithAsync started below, so after that call returns the finally block sees a
            // changed epoch. It then resets only a state still left at Connecting with no attempt
            // running.
            int token = _epoch;
            // An existing Connected state, such as a held guard, is kept rather than flashed back
            // to Connecting.
            if (_state != TunnelState.Connected)
            {
                _state = TunnelState.Connecting;
                _message = null;
                _progress = "Подключаем…";
                Raise();
            }

            try
            {
                // Servers are fetched only when no groups exist at all; a cached list is used as
                // it is.
                if (_groups.Count == 0) await RefreshServersAsync().ConfigureAwait(false);
                // A disconnect during the fetch sets _userStop and bumps the epoch, so the attempt
                // ends here.
                if (_userStop || _epoch != token) return;
                // Still no servers: with the kill switch the guard keeps traffic blocked,
                // otherwise the engine stops. A message already set by RefreshServersAsync is
                // kept.
                if (_groups.Count == 0)
                {
                    if (_message == null) _message = "Нет серверов для подключения.";
                    if (_killSwitch && !_userStop) { await EngageGuardAsync().ConfigureAwait(false); return; }
                    await StopEngineAsync().ConfigureAwait(false);
                    return;
                }

                // Read fresh because node order and the last-group preference in memory are both
                // kept per network.
                _network = NetworkIdentity.Current();
                // Waits at most about three seconds for ranking; see EnsureRankingAsync.
                await EnsureRankingAsync().ConfigureAwait(false);
                if (_userStop || _epoch != token) return;

                // A fixed group that no longer exists reads as null here, so the attempt falls
                // back to auto.
                ServerGroup fixedGroup = SelectedGroup;
                if (fixedGroup != null) await ConnectGroupAsync(fixedGroup).ConfigureAwait(false);
                else await ConnectAutoAsync().ConfigureAwait(false);
            }
            finally
            {
                _preparing = false;
                // Reset only a cancelled attempt that left the state at Connecting while no gated
                // attempt is running. A running attempt handles its own state.
                if ((_userStop || _epoch != token) && _state == TunnelState.Connecting && !_busy)
                {
                    _state = TunnelState.Disconnected;
                    _progress = null;
                    Raise();
                }
            }
        }

        /// <summary>
        /// Marks a user stop and bumps the epoch before anything else, so attempts in the gate or
        /// awaiting a start see Aborted and stand down. Engine stop errors are swallowed, so the
        /// state ends at Disconnected either way.
        /// </summary>
        public async Task DisconnectAsync()
        {
            _userStop = true;
            Interlocked.Increment(ref _epoch);   // подавляет автовозобновление
            StopWatchdog();
            _state = TunnelState.Disconnecting;
            _progress = "Отключение…";
            Raise();
            try { await _engine.StopAsync().ConfigureAwait(false); } catch { }
            _current = null;
            _progress = null;
            _message = null;
            _delayMs = null;
            _connectedAt = null;
            _guard = false;
            _busy = false;
            _state = TunnelState.Disconnected;
            Emit("disconnect");
            Raise();
        }

        /// <summary>Выход из аккаунта: отключиться и забыть всё, завязанное на подписку.</summary>
        public async Task ForgetAccountAsync()
        {
            // Disconnects first, then clears groups, pings, ranking and memory. Stored keys are
            // set to empty strings: HydrateFromCache skips a blank body, and an empty selected key
            // later reads as auto because no group has that key.
            await DisconnectAsync().ConfigureAwait(false);
            _groups = new List<ServerGroup>();
            _groupPingMs.Clear();
            _selectedGroupKey = null;
            _memory = new NodeMemory();
            _recommendedHosts = new List<string>();
            _youtubeNoAdsHosts = new List<string>();
            _preferLte = false;
            _networkHint = null;
            _rankingReady = false;
            _rankingLoad = null;
            _lastRefreshOk = false;
            _store.Set(KSubscriptionBody, "");
            _store.Set(KSelectedGroup, "");
            _store.Set(KMemory, "");
            Raise();
        }

        /// <summary>Закрыть тоннель при выходе из приложения.</summary>
        public void Shutdown()
        {
            // Same stop signals as DisconnectAsync, but synchronous and without resetting state or
            // raising StatusChanged.
            _userStop = true;
            Interlocked.Increment(ref _epoch);
            StopWatchdog();
            _engine.Shutdown();
        }

        // ── Переподключение ─────────────────────────────────────────────

        private async Task ReconnectAsync(string avoidKey)
        {
            // Used by the watchdog and the network-change path. avoidKey moves the failing node to
            // the end of each list rather than removing it, so it can still be tried last.
            await EnsureRankingAsync().ConfigureAwait(false);
            ServerGroup fixedGroup = SelectedGroup;
            if (fixedGroup != null) await ConnectGroupAsync(fixedGroup, avoidKey).ConfigureAwait(false);
            else await ConnectAutoAsync(avoidKey).ConfigureAwait(false);
        }

        /// <summary>
        /// The whole memory is serialized on each call; storage errors are swallowed, so
        /// persistence never breaks an attempt.
        /// </summary>
        private void SaveMemory()
        {
            try { _store.Set(KMemory, _memory.Serialize()); } catch { }
        }

        /// <summary>
        /// The delegate is copied before the null check so an unsubscribe in between cannot null
        /// it. Handler exceptions are swallowed, and handlers run on whatever thread changed the
        /// state.
        /// </summary>
        private void Raise()
        {
            StatusChangedHandler h = StatusChanged;
            if (h != null) { try { h(); } catch { } }
        }

        // ── Список серверов ─────────────────────────────────────────────

        /// <summary>Поднять список серверов из сохранённой подписки.</summary>
        public void HydrateFromCache()
        {
            // A blank body means nothing is cached. A body that fails to parse is ignored and the
            // current groups stay.
            string body = _store.Get(KSubscriptionBody, null);
            if (string.IsNullOrWhiteSpace(body)) return;
            try { SetGroups(ServerNodes.GroupNodes(ServerNodes.ParseSubscriptionNodes(body))); }
            catch { }
        }

        private void SetGroups(List<ServerGroup> groups)
        {
            _groups = groups ?? new List<ServerGroup>();
            var hosts = _groups.SelectMany(g => g.Nodes)
                .Select(HostOf)
                .Where(h => h.Length > 0 && !IsIp(h));
            _engine.SetDirectDomains(hosts.Concat(_extraDirectDomains));
        }

        /// <summary>
        /// Called by the ranking loader, which receives this instance. Hosts are trimmed,
        /// lowercased and deduplicated, and the call marks ranking ready even when both lists are
        /// empty.
        /// </summary>
        public void SetRanking(IEnumerable<string> recommendedHosts, IEnumerable<string> youtubeNoAdsHosts, bool preferLte = false, string networkHint = null)
        {
            _recommendedHosts = Clean(recommendedHosts);
            _youtubeNoAdsHosts = Clean(youtubeNoAdsHosts);
            _preferLte = preferLte;
            _networkHint = string.IsNullOrWhiteSpace(networkHint) ? null : networkHint.Trim();
            _rankingReady = true;
            Raise();
        }

        /// <summary>
        /// Кандидаты из подписки для запуска ядра: сначала резервные группы
        /// антиблока (mobile-public), затем обычные серверы.
        /// </summary>
        internal List<ServerNode> SubscriptionTunnelCandidates(int limit)
        {
            // seen is shared by both passes, so each node key appears once and bypass groups fill
            // first. For example, with two bypass groups of two nodes each and limit 3, the result
            // is A1, B1, A2, and no ordinary node fits.
            var result = new List<ServerNode>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            FillTunnelCandidates(result, seen, limit, lteOnly: true);
            FillTunnelCandidates(result, seen, limit, lteOnly: false);
            return result;
        }

        /// <summary>
        /// First takes the best-ordered node of each matching group, for breadth, then walks all
        /// their nodes group by group. The limit is checked after every add.
        /// </summary>
        private void FillTunnelCandidates(
            List<ServerNode> list,
            HashSet<string> seen,
            int limit,
            bool lteOnly)
        {
            long now = NowMs();
            foreach (ServerGroup group in _groups)
            {
                // Only groups of the requested kind, bypass or ordinary, are used in this call.
                if (IsLteBypass(group) != lteOnly) continue;
                List<ServerNode> order = _memory.Order(group, now, _network);
                if (order.Count > 0) AddTunnelCandidate(list, seen, order[0], limit);
                if (list.Count >= limit) return;
            }

            foreach (ServerGroup group in _groups)
            {
                if (IsLteBypass(group) != lteOnly) continue;
                foreach (ServerNode node in _memory.Order(group, now, _network))
                {
                    AddTunnelCandidate(list, seen, node, limit);
                    if (list.Count >= limit) return;
                }
            }
        }

        /// <summary>
        /// Substring test on the lowercased key plus title. Any group whose key or title contains
        /// one of the listed words counts, so a title such as "Mobile DE" matches.
        /// </summary>
        private static bool IsLteBypass(ServerGroup group)
        {
            string hay = (group.Key + " " + group.Title).ToLowerInvariant();
            return hay.Contains("lte") || hay.Contains("антиблок") ||
                   hay.Contains("antiblock") || hay.Contains("mobile");
        }

        /// <summary>
        /// Nodes without a key are skipped; seen.Add returning false drops duplicates by key.
        /// </summary>
        private static void AddTunnelCandidate(
            List<ServerNode> list,
            HashSet<string> seen,
            ServerNode node,
            int limit)
        {
            if (node == null || list.Count >= limit || string.IsNullOrEmpty(node.Key)) return;
            if (!seen.Add(node.Key)) return;
            list.Add(node);
        }

        /// <summary>
        /// Loading indicators appear only on the first load, when no groups exist. Later refreshes
        /// run quietly and keep the old list after a failure or an empty subscription.
        /// </summary>
        public async Task RefreshServersAsync()
        {
            bool showLoad = _groups.Count == 0;
            if (showLoad)
            {
                _loadingServers = true;
                if (_state == TunnelState.Disconnected) _progress = "Загружаем серверы…";
                Raise();
            }

            // Every refresh also reloads ranking. force queues one more load if one is already in
            // flight.
            _rankingReady = false;
            StartRankingPrefetch(force: true);

            _lastRefreshOk = false;
            try
            {
                // A null body is treated as empty and parses to no nodes.
                string body = await _loadSubscription().ConfigureAwait(false) ?? "";
                var nodes = ServerNodes.ParseSubscriptionNodes(body);

                // An empty subscription never replaces existing groups. The message is set only
                // when there is nothing to fall back to.
                if (nodes.Count == 0)
                {
                    if (_groups.Count == 0)
                        _message = "В подписке нет серверов. Проверьте, что подписка активна.";
                    return;
                }

                SetGroups(ServerNodes.GroupNodes(nodes));
                // The body is cached only after it parsed into at least one node.
                _store.Set(KSubscriptionBody, body);
                _lastRefreshOk = true;
                // Clears an earlier error while not connected. While connected, the message
                // belongs to the live tunnel, such as the proxy notice.
                if (_message != null && _state != TunnelState.Connected) _message = null;
                Emit("servers_refresh");
            }
            catch (Exception ex)
            {
                if (_groups.Count == 0) _message = "Не удалось загрузить серверы: " + ex.Message;
            }
            finally
            {
                if (showLoad)
                {
                    _loadingServers = false;
                    // Cleared only if it still shows the loading text, so a newer progress text
                    // set during the fetch survives.
                    if (_progress == "Загружаем серверы…") _progress = null;
                }
                Raise();
            }
        }

        /// <summary>
        /// Without force this is a no-op once ranking is ready. With force it starts a load or, if
        /// one is in flight, sets a flag so LoadRankingSafe chains one more load after it.
        /// </summary>
        public void StartRankingPrefetch(bool force = false)
        {
            if (_loadRanking == null) return;
            if (!force && _rankingReady) return;

            // Идущий запрос не бросаем: при force после него будет ещё один вызов.
            if (_rankingLoad != null && !_rankingLoad.IsCompleted)
            {
                if (force) _rankingReloadPending = true;
                return;
            }

            _rankingReloadPending = false;
            _rankingLoad = LoadRankingSafe();
        }

        /// <summary>
        /// Loader errors are swallowed and ranking is marked ready either way, so a failing ranking
        /// API cannot keep connects waiting.
        /// </summary>
        private async Task LoadRankingSafe()
        {
            if (_loadRanking == null)
            {
                _rankingReady = true;
                return;
            }
            try { await _loadRanking(this).ConfigureAwait(false); }
            catch { }
            finally { _rankingReady = true; }

            // A force request that arrived mid-load triggers exactly one further load. Several
            // such requests collapse into one because they only set a flag.
            if (_rankingReloadPending)
            {
                _rankingReloadPending = false;
                _rankingReady = false;
                _rankingLoad = LoadRankingSafe();
                try { await _rankingLoad.ConfigureAwait(false); } catch { }
            }
        }

        /// <summary>
        /// Waits for the load or 3000 ms, whichever comes first. On timeout it returns with ranking
        /// not ready, and OrderGroupsForAuto then ignores the last-used group.
        /// </summary>
        private async Task EnsureRankingAsync()
        {
            if (_loadRanking == null || _rankingReady) return;
            StartRankingPrefetch();
            Task pending = _rankingLoad;
            if (pending == null) { _rankingReady = true; return; }
            try { await Task.WhenAny(pending, Task.Delay(3000)).ConfigureAwait(false); }
            catch { }
        }

        /// <summary>
        /// Persists the choice first, then reconnects only while a tunnel is up or being set up. A
        /// null or empty key means auto.
        /// </summary>
        public async Task SelectGroupAsync(string key)
        {
            string prev = _selectedGroupKey;
            string normalized = string.IsNullOrEmpty(key) ? AutoGroupKey : key;
            // Без включённой функции «YouTube без рекламы» — обычный «Авто».
            if (normalized == AutoYoutubeGroupKey && !YoutubeNoAdsEnabled)
                normalized = AutoGroupKey;
            _selectedGroupKey = normalized;
            _store.Set(KSelectedGroup, _selectedGroupKey);
            Raise();

            // While disconnected the choice is only stored for the next ConnectAsync.
            if (_state != TunnelState.Connected && _state != TunnelState.Connecting) return;

            ServerGroup fixedGroup = SelectedGroup;
            if (fixedGroup != null)
            {
                // Уже на сервере этой группы — не пере-подключаемся зря.
                if (_current == null || fixedGroup.Key != _current.GroupKey)
                    await ConnectGroupAsync(fixedGroup).ConfigureAwait(false);
            }
            else if (prev != _selectedGroupKey)
            {
                // Auto chosen: reconnect only when the key changed. Moving from a fixed group or
                // from "auto" to "auto_youtube" reorders nodes, while picking "auto" again keeps
                // the current node.
                await ConnectAutoAsync().ConfigureAwait(false);
            }
        }

        // ── Автожив ─────────────────────────────────────────────────────

        private void OnNetworkChanged()
        {
            // Repeated events for the same network and the value "unknown" are ignored. A real
            // change drops the network-specific ranking hints and fetches them again.
            string id = NetworkIdentity.Current();
            if (id == _network || id == "unknown") return;
            _network = id;
            _rankingReady = false;
            _preferLte = false;
            _networkHint = null;
            StartRankingPrefetch(force: true);
            // Only a Connected tunnel, real or guard, is rechecked. Otherwise the next
            // ConnectAsync picks up the new network.
            if (_state != TunnelState.Connected) return;

            _message = "Сеть сменилась, проверяем…";
            Raise();
            // Адаптеры переключаются не мгновенно — дадим сети устаканиться.
            Task.Run(async () =>
            {
                await Task.Delay(RecheckDelay).ConfigureAwait(false);
                // Cleared only if nothing replaced the notice during the delay.
                if (_message == "Сеть сменилась, проверяем…") _message = null;
                // A guard has no node to test, so it searches for a server directly; a real tunnel
                // gets a health check first.
                if (_guard) await ReconnectAsync(null).ConfigureAwait(false);
                else await HealthCheckAsync().ConfigureAwait(false);
                Raise();
            });
        }

        /// <summary>
        /// The old timer is always stopped first, so starts from TryNodeAsync and EngageGuardAsync
        /// never stack timers. The callback discards the task; HealthCheckAsync catches its own
        /// errors and skips while busy or already checking.
        /// </summary>
        private void StartWatchdog()
        {
            StopWatchdog();
            _watchdog = new Timer(_ => HealthCheckAsync(), null, WatchdogInterval, WatchdogInterval);
        }

        /// <summary>
        /// Timer.Dispose without a wait handle does not wait for a callback already running, so a
        /// health check may still finish after this.
        /// </summary>
        private void StopWatchdog()
        {
            Timer t = _watchdog;
            _watchdog = null;
            try { t?.Dispose(); } catch { }
        }

        // ── Список серверов: пинг и выбор из списка ──────────────────────

        public async Task<List<GroupPingResult>> PingGroupsAsync(int concurrency = 6)
        {
            // Probes every node of every group in batches and reports the best delay per group,
            // raising after each batch so the list fills as results arrive. A call while one runs,
            // or with no groups, returns an empty list.
            var results = new List<GroupPingResult>();
            if (_pingingGroups || _groups.Count == 0) return results;
            _pingingGroups = true;
            Raise();

            var fresh = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                var targets = _groups.SelectMany(g => g.Nodes.Select(n => new { Group = g, Node = n })).ToList();
                // For example, 20 nodes with concurrency 6 give batches of 6, 6, 6 and 2.
                for (int i = 0; i < targets.Count; i += concurrency)
                {
                    var batch = targets.Skip(i).Take(concurrency).ToList();
                    var probed = await _engine.ProbeAsync(batch.Select(b => b.Node).ToList(), CheckUrls[0], ProbeTimeoutMs).ConfigureAwait(false);
                    for (int k = 0; k < batch.Count; k++)
                    {
                        int ms;
                        // Probe results are keyed by index within the batch; a missing index or a
                        // non-positive value counts as no reply.
                        bool ok = probed.TryGetValue(k, out ms) && ms > 0;
                        string gkey = batch[k].Group.Key;
                        if (ok)
                        {
                            // Keeps the minimum across a group's nodes, e.g. 180 ms then 140 ms
                            // leaves 140.
                            fresh[gkey] = fresh.TryGetValue(gkey, out int prev) ? Math.Min(prev, ms) : ms;
                            _groupPingMs[gkey] = fresh[gkey];
                        }
                        // One result per group: a group's later nodes update its entry.
                        GroupPingResult result = results.Find(r => r.Key == gkey);
                        if (result == null) results.Add(result = new GroupPingResult
                        {
                            Key = gkey,
                            Title = batch[k].Group.Title,
                            Remembered = _memory.PinnedFor(_network, gkey) != null,
                        });
                        // A group with no live node so far reports null.
                        result.DelayMs = fresh.ContainsKey(gkey) ? fresh[gkey] : (int?)null;
                    }
                    Raise();
                }

                // The final pass reconciles the cache: groups with no live node this round are
                // removed, not left with an older value.
                foreach (var g in _groups)
                {
                    int ms;
                    if (fresh.TryGetValue(g.Key, out ms)) _groupPingMs[g.Key] = ms;
                    else _groupPingMs.Remove(g.Key);
                }
            }
            finally
            {
                _pingingGroups = false;
                Raise();
            }
            return results;
        }

        public int? GetCachedGroupPing(string key)
        {
            int ms;
            // A null key is mapped to the empty string so TryGetValue is never called with null.
            return _groupPingMs.TryGetValue(key ?? "", out ms) ? (int?)ms : null;
        }

        public string PinnedFor(string groupKey)
        {
            return _memory.PinnedFor(_network, groupKey);
        }

        /// <summary>
        /// The plan holds only this group's nodes in memory order, with the avoided node moved
        /// last, and no pre-probed first node.
        /// </summary>
        private Task ConnectGroupAsync(ServerGroup group, string avoidKey = null)
        {
            return ConnectWithAsync(() =>
            {
                List<ServerNode> list = Avoid(_memory.Order(group, NowMs(), _network), avoidKey);
                return new Plan { First = null, Rest = list };
            }, "В «" + ServerNodes.FriendlyTitle(group.Title) + "» сейчас нет рабочих серверов. Выберите другой сервер или «Авто».");
        }

        /// <summary>
        /// Groups are scored, each group's nodes are ordered from memory, and the lists are
        /// interleaved round-robin so early batches span groups: [A1, A2, A3] and [B1] give A1, B1,
        /// A2, A3. The lambda runs inside the gate, so it sees memory and ranking as of the
        /// attempt, not as of this call.
        /// </summary>
        private Task ConnectAutoAsync(string avoidKey = null)
        {
            return ConnectWithAsync(() =>
            {
                long now = NowMs();
                string preferred = _memory.LastGroupFor(_network);
                List<List<ServerNode>> perGroup = OrderGroupsForAuto(preferred)
                    .Select(g => Avoid(_memory.Order(g, now, _network), avoidKey)).ToList();

                var round = new List<ServerNode>();
                int maxLen = 0;
                foreach (List<ServerNode> g in perGroup) if (g.Count > maxLen) maxLen = g.Count;
                for (int i = 0; i < maxLen; i++)
                    foreach (List<ServerNode> g in perGroup)
                        if (i < g.Count) round.Add(g[i]);

                // Recommended hosts move to the front only when there are at least two nodes. In
                // no-ads auto mode, preferred nodes are then moved ahead of everything.
                List<ServerNode> ordered = PreferHosts(round, _recommendedHosts, minCount: 2);
                if (IsAutoYoutube)
                    ordered = PreferYoutube(ordered);
                return new Plan { First = null, Rest = ordered };
            }, IsAutoYoutube
                ? "Сейчас нет рабочих серверов без рекламы YouTube. Попробуйте обычный «Авто» или другую страну."
                : "Сейчас не удалось найти рабочий сервер. Проверьте подписку или попробуйте позже.");
        }

        /// <summary>
        /// Scores are: last-used group +1000 in plain auto, bypass groups +500 when preferLte,
        /// preferred groups +800 in no-ads auto, and any recommended host +100. For example, the
        /// last-used group holding a recommended host scores 1100. Ties keep subscription order.
        /// </summary>
        private List<ServerGroup> OrderGroupsForAuto(string preferred)
        {
            // The last-used group counts only once ranking is ready and either there are no
            // recommendations or it holds a recommended host. A group no longer present reads as
            // null and holds no host.
            bool preferredOk = preferred != null && !ServerNodes.IsRussiaGroup(preferred)
                && _rankingReady && (_recommendedHosts.Count == 0 || GroupHasRecommendedHost(GroupByKey(preferred)));
            string preferredKey = preferredOk ? preferred : null;

            Func<ServerGroup, int> score = g =>
            {
                int s = 0;
                if (preferredKey != null && g.Key == preferredKey && !IsAutoYoutube) s += 1000;
                if (_preferLte && IsLteBypass(g)) s += 500;
                if (IsAutoYoutube && GroupIsYoutubePreferred(g)) s += 800;
                if (GroupHasRecommendedHost(g)) s += 100;
                return s;
            };

            // && binds before ||: a group is kept when neither its key nor its title is a Russia
            // group, or when no-ads auto prefers it.
            return _groups
                .Where(g => !ServerNodes.IsRussiaGroup(g.Key) && !ServerNodes.IsRussiaGroup(g.Title)
                    || (IsAutoYoutube && GroupIsYoutubePreferred(g)))
                .Select((g, i) => new { g, i })
                .OrderByDescending(x => score(x.g))
                .ThenBy(x => x.i)
                .Select(x => x.g)
                .ToList();
        }

        // ── Гонка ────────────────────────────────────────────────────────

        private async Task ConnectWithAsync(Func<Plan> plan, string noServersMessage = null)
        {
            // Bumping the epoch before waiting on the gate makes every earlier attempt that is
            // still queued or running see epoch != _epoch and abort, so only the newest intent
            // proceeds once the lock frees.
            int epoch = Interlocked.Increment(ref _epoch);
            // WaitAsync has no timeout. A queued attempt waits for the one ahead, which checks
            // Aborted after each await and returns soon once superseded.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Пока ждали очередь, пользователь мог уже нажать «Отключить» или выбрать другое.
                if (epoch != _epoch) return;
                await ConnectWithLockedAsync(epoch, plan, noServersMessage).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        // Подавил нас следующий виток (новое намерение / отключение): тихо уходим, без возобновления guard.
        private bool Aborted(int epoch) { return epoch != _epoch || _userStop; }

        /// <summary>
        /// Runs one attempt under the gate: optional guard, plan, internet check, batch probe, then
        /// tries one node at a time until traffic passes. Every exit clears _busy, saves memory and
        /// raises. Aborted is rechecked after each await because DisconnectAsync or a newer intent
        /// may run in between.
        /// </summary>
        private async Task ConnectWithLockedAsync(int epoch, Func<Plan> plan, string noServersMessage = null)
        {
            // A real node is already up, so the state stays Connected and only the progress text
            // changes while a new node is sought.
            bool softSwitch = _state == TunnelState.Connected && _current != null;

            _busy = true;
            StopWatchdog();
            if (!softSwitch)
            {
                _state = TunnelState.Connecting;
                _message = null;
                _progress = "Подключаем…";
            }
            else
            {
                _progress = "Переключаем сервер…"; // без мигания «Подключено→Подключение»
            }
            Raise();

            try
            {
                // «Блокировка интернета» держится всё время попытки — сеть не утечёт в любой исход.
                if (_killSwitch) await EngageGuardAsync().ConfigureAwait(false);

                // The plan is built here, under the gate, from memory and ranking as they are now.
                Plan p = plan();
                if (p.First != null && IsAuto)
                {
                    Dictionary<int, int> probed = await _engine.ProbeAsync(new List<ServerNode> { p.First }, CheckUrls[0], PinProbeTimeoutMs).ConfigureAwait(false);
                    int ms;
                    if (probed.TryGetValue(0, out ms) && ms > 0)
                    {
                        if (await TryNodeAsync(p.First, softSwitch || _killSwitch, epoch).ConfigureAwait(false)) return;
                    }
                    else if (await _hasInternet().ConfigureAwait(false))
                    {
                        _memory.MarkFail(_network, p.First.GroupKey, p.First.Key, NowMs());
                        Emit("node_fail", p.First.Key, p.First, success: false);
                    }
                }
                else if (p.First != null)
                {
                    if (await TryNodeAsync(p.First, softSwitch || _killSwitch, epoch).ConfigureAwait(false)) return;
                }

                if (Aborted(epoch)) return;
                // Без интернета массовая проверка серверов бессмысленна.
                if (!await _hasInternet().ConfigureAwait(false))
                {
                    // With the kill switch the guard stays up; its watchdog later sees
                    // connectivity and calls ReconnectAsync.
                    if (_killSwitch) { await EngageGuardAsync().ConfigureAwait(false); _message = "Нет интернета. Трафик заблокирован, ждём сеть…"; return; }
                    await StopEngineAsync().ConfigureAwait(false);
                    _message = "Нет интернета. Проверьте Wi‑Fi или кабель.";
                    return;
                }

                if (_killSwitch) await EngageGuardAsync().ConfigureAwait(false); // интернет есть — снова держим блок перед проверкой

                // Only nodes that answered the probe come back, fastest first.
                List<ServerNode> rest = await ProbeAllAsync(p.Rest, epoch).ConfigureAwait(false);

                // With the kill switch the guard is already up, so each try counts as a soft
                // switch. If a newer intent aborts mid-start, TryNodeAsync then leaves the engine
                // running for that intent instead of stopping it.
                bool trySoft = softSwitch || _killSwitch;
                foreach (ServerNode node in rest)
                {
                    if (Aborted(epoch)) return;
                    if (await TryNodeAsync(node, trySoft, epoch).ConfigureAwait(false)) return;
                }

                if (Aborted(epoch)) return;

                // Every candidate failed: the kill switch keeps the guard with the no-servers
                // message; otherwise the engine stops and connect_fail is sent.
                if (_killSwitch) { await EngageGuardAsync().ConfigureAwait(false); _message = noServersMessage; return; }

                await StopEngineAsync().ConfigureAwait(false);
                _message = noServersMessage;
                Emit("connect_fail", "no_node");
            }
            catch (Exception ex)
            {
                // Superseded attempts end quietly. A VpnFatalException rethrown by TryNodeAsync
                // lands here and ends the attempt.
                if (!Aborted(epoch))
                {
                    // С kill-switch оставляем блокировку, чтобы трафик не ушёл мимо тоннеля.
                    if (_killSwitch) { await EngageGuardAsync().ConfigureAwait(false); _message = ex.Message; }
                    else { await StopEngineAsync().ConfigureAwait(false); _message = ex.Message; }
                    Emit("connect_fail", ex.Message);
                }
            }
            finally
            {
                _busy = false;
                // The guard keeps its searching text; every other outcome clears progress.
                if (!_guard) _progress = null;
                // Попытку отменили: гасим ядро, чтобы не остались маршруты, и сбрасываем состояние.
                if (Aborted(epoch) && (_state == TunnelState.Connecting || (_userStop && epoch != _epoch)))
                {
                    // Reached when an aborted attempt left the state at Connecting or the user
                    // stopped. A soft switch superseded by a newer intent, not a user stop, skips
                    // this, so the next attempt inherits the running tunnel.
                    try { await _engine.StopAsync().ConfigureAwait(false); } catch { }
                    if (_state == TunnelState.Connecting || _userStop)
                    {
                        _current = null;
                        _connectedAt = null;
                        _delayMs = null;
                        _guard = false;
                        if (_state == TunnelState.Connecting) _state = TunnelState.Disconnected;
                    }
                }
                SaveMemory();     // что удалось/не удалось — переживает резкое закрытие
                Raise();
            }
        }

        /// <summary>
        /// Stop errors are swallowed. Afterwards the state is Disconnected with no node and no
        /// guard, and _message is left for the caller to set.
        /// </summary>
        private async Task StopEngineAsync()
        {
            try { await _engine.StopAsync().ConfigureAwait(false); } catch { }
            _current = null;
            _connectedAt = null;
            _delayMs = null;
            _guard = false;
            _state = TunnelState.Disconnected;
        }

        /// <summary>Запустить тоннель на узле и подтвердить трафик.</summary>
        private async Task<bool> TryNodeAsync(ServerNode node, bool softSwitch, int epoch)
        {
            // Returns true only after the node started and passed a traffic check while this
            // attempt was still current; otherwise the node is marked failed or the attempt was
            // superseded.
            if (Aborted(epoch)) return false;
            string name = ServerNodes.FriendlyTitle(node.Title);
            _progress = (softSwitch ? "Переключаем на " : "Подключаем ") + name + "…";
            Raise();

            try
            {
                // The node's config object is serialized to JSON for the engine.
                await _engine.StartAsync(_ser.Serialize(node.Config)).ConfigureAwait(false);
            }
            catch (VpnFatalException) { throw; }
            catch
            {
                // VpnFatalException, caught above, propagates and ends the whole attempt. Any
                // other start error counts against this node on this network, and the next node is
                // tried.
                _memory.MarkFail(_network, node.GroupKey, node.Key, NowMs());
                Emit("node_fail", node.Key, node, success: false);
                // An aborted attempt (a disconnect or a newer intent) does not re-engage the guard.
                if (_killSwitch && !Aborted(epoch)) await EngageGuardAsync().ConfigureAwait(false); // ядро сорвалось — снова закрепляем блок
                return false;
            }

            if (Aborted(epoch))
            {
                // Пока ждали старт, пользователь мог нажать «Отключить» или выбрать другое:
                // поднятое ядро гасим, если это не мягкое переключение или это отключение.
                if (!softSwitch || _userStop)
                {
                    try { await _engine.StopAsync().ConfigureAwait(false); } catch { }
                }
                return false;
            }

            // Tries each check URL in order; -1 means none answered.
            int delay = await CheckTunnelAsync().ConfigureAwait(false);
            if (delay < 0)
            {
                // Тоннель без проверки трафика не пускаем — иначе «Подключено» и тишина в сети.
                if (await _hasInternet().ConfigureAwait(false))
                {
                    // Blamed on the node only when the internet is otherwise reachable.
                    _memory.MarkFail(_network, node.GroupKey, node.Key, NowMs());
                    Emit("node_fail", node.Key, node, success: false);
                }
                if (_killSwitch && !Aborted(epoch)) await EngageGuardAsync().ConfigureAwait(false);
                return false;
            }

            if (Aborted(epoch))
            {
                // Тот же случай: проверка трафика идёт несколько секунд — пока идёт, могли отключить.
                if (!softSwitch || _userStop)
                {
                    try { await _engine.StopAsync().ConfigureAwait(false); } catch { }
                }
                return false;
            }

            // Success: the delay is recorded for future ordering, then node, delay and state are
            // published.
            _memory.MarkOk(_network, node.GroupKey, node.Key, delay, NowMs());
            Emit("node_ok", node.Key, node, success: true, rttMs: delay);
            _current = node;
            _delayMs = delay;
            // Keeps its first value across soft switches, so the shown uptime spans server
            // changes. DisconnectAsync and StopEngineAsync reset it.
            if (_connectedAt == null) _connectedAt = DateTime.UtcNow;
            _guard = false;            // тоннель снова настоящий — блокировка снята
            _state = TunnelState.Connected;
            // The only message a live tunnel gets: a notice when elevation was declined and the
            // engine runs in proxy mode. Otherwise an older error is cleared.
            _message = _engine.ElevationDeclined && _engine.Mode == VpnMode.Proxy
                ? "Без прав администратора: работает через системный прокси"
                : null;
            StartWatchdog();   // следим за живучестью узла
            return true;
        }

        /// <summary>
        /// «Блокировка интернета»: запускаем ядро без узла —
        /// сеть не утекает, пока сервер не найден.
        /// </summary>
        private async Task EngageGuardAsync()
        {
            // If the blackhole fails to start or no transport comes up, _guard is cleared and the
            // state is left unchanged, so the caller's later branches decide what follows.
            try { await _engine.StartBlackholeAsync().ConfigureAwait(false); }
            catch { _guard = false; return; }

            if (!_engine.TransportActive) { _guard = false; return; }

            _guard = true;
            // The guard counts as Connected, so HealthCheckAsync, which runs only while Connected,
            // keeps looking for a server.
            _state = TunnelState.Connected;
            _progress = "Ищем рабочий сервер…";
            StartWatchdog();
            Raise();
        }

        /// <summary>Проверить узлы пачками; вернуть живые, быстрые — первыми.</summary>
        private async Task<List<ServerNode>> ProbeAllAsync(List<ServerNode> nodes, int epoch)
        {
            // Nothing to probe: returns an empty list without changing progress or the ping cache.
            if (nodes.Count == 0) return new List<ServerNode>();

            _progress = "Ищем рабочий сервер…";
            Raise();

            var results = new Dictionary<ServerNode, int>(); // только живые узлы → задержка
            // Best delay per group key from this run, later copied into _groupPingMs.
            var fresh = new Dictionary<string, int>(StringComparer.Ordinal);
            // Probing stops early once a batch yields a node (in YouTube auto mode, a preferred
            // one) at or under GoodEnoughPingMs; for example, if the first batch of 12 finds one
            // at 95 ms, later batches are never probed.
            for (int i = 0; i < nodes.Count; i += ProbeBatch)
            {
                if (Aborted(epoch)) break;
                var batch = nodes.Skip(i).Take(ProbeBatch).ToList();
                Dictionary<int, int> probed = await _engine.ProbeAsync(batch, CheckUrls[0], ProbeTimeoutMs).ConfigureAwait(false);
                for (int k = 0; k < batch.Count; k++)
                {
                    int ms;
                    if (probed.TryGetValue(k, out ms) && ms > 0)
                    {
                        results[batch[k]] = ms;
                        int prev;
                        string gkey = batch[k].GroupKey;
                        fresh[gkey] = fresh.TryGetValue(gkey, out prev) ? Math.Min(prev, ms) : ms;
                    }
                    else
                    {
                        // A node that does not answer is marked failed here without a separate
                        // internet check; ConnectWithLockedAsync checked connectivity just before
                        // probing.
                        _memory.MarkFail(_network, batch[k].GroupKey, batch[k].Key, NowMs());
                    }
                }
                if (HasGoodEnoughProbe(results)) break;
            }

            // The ping cache is updated for every group in the plan. After an early stop, groups
            // whose nodes were never probed lose their cached value.
            foreach (string gkey in nodes.Select(n => n.GroupKey).Distinct())
            {
                int ms;
                if (fresh.TryGetValue(gkey, out ms)) _groupPingMs[gkey] = ms;
                else _groupPingMs.Remove(gkey);
            }

            // In no-ads auto mode preferred nodes come first whatever their delay, then nodes sort
            // by delay; for example a preferred 300 ms node goes ahead of a plain 80 ms one.
            return results.Keys
                .OrderBy(n => IsAutoYoutube && !IsYoutubePreferred(n) ? 1 : 0) // YouTube-ноды выше безусловно
                .ThenBy(n => results[n])
                .ToList();
        }

        /// <summary>
        /// In no-ads auto mode only preferred nodes count, so a fast plain node does not stop
        /// probing. For example, {plain: 60, preferred: 150} gives best 150, which is above 120, so
        /// probing continues.
        /// </summary>
        private bool HasGoodEnoughProbe(Dictionary<ServerNode, int> results)
        {
            if (results.Count == 0) return false;
            int best = int.MaxValue;
            foreach (var kv in results)
            {
                if (IsAutoYoutube && !IsYoutubePreferred(kv.Key)) continue;
                if (kv.Value < best) best = kv.Value;
            }
            return best != int.MaxValue && best <= GoodEnoughPingMs;
        }

        /// <summary>
        /// The second URL is tried only after the first fails; a non-positive delay counts as
        /// failure.
        /// </summary>
        private async Task<int> CheckTunnelAsync()
        {
            foreach (string url in CheckUrls)
            {
                int delay = await _engine.CheckAsync(url, CheckTimeoutMs).ConfigureAwait(false);
                if (delay > 0) return delay;
            }
            return -1;
        }

        /// <summary>
        /// Runs from the watchdog and the network-change path, only while Connected and with no
        /// attempt or other check running. A guard reconnects once online. A live tunnel refreshes
        /// its delay. A dead one with no internet is held or waited out, and a dead one with
        /// internet is marked failed and replaced.
        /// </summary>
        private async Task HealthCheckAsync()
        {
            if (_busy || _checking || _state != TunnelState.Connected) return;
            _checking = true;
            try
            {
                if (_guard)
                {
                    // В блокировке ждём сеть: есть интернет — ищем сервер заново.
                    if (await _hasInternet().ConfigureAwait(false)) await ReconnectAsync(null).ConfigureAwait(false);
                    return;
                }

                int delay = await CheckTunnelAsync().ConfigureAwait(false);    // 1-й провал — не сразу: может, сервер моргнул
                if (delay < 0)
                {
                    await Task.Delay(RecheckDelay).ConfigureAwait(false);      // перепроверяем после паузы
                    if (_busy || _state != TunnelState.Connected) return;   // за время ожидания уже переключились
                    delay = await CheckTunnelAsync().ConfigureAwait(false);
                }

                ServerNode node = _current;
                if (delay > 0)
                {
                    _delayMs = delay;
                    if (node != null)
                    {
                        GroupMemory gm = _memory.GroupFor(_network, node.GroupKey);
                        // When memory already pins this node for the group, the success is not
                        // recorded again, which spares a memory write on every tick.
                        if (gm == null || gm.Pinned != node.Key)
                        {
                            _memory.MarkOk(_network, node.GroupKey, node.Key, delay, NowMs());
                            SaveMemory();
                        }
                    }
                    Raise();
                    return;
                }

                // Сервер не отвечает. Если интернета вообще нет — это не вина сервера.
                if (!await _hasInternet().ConfigureAwait(false))
                {
                    // With the kill switch the guard replaces the dead tunnel. EngageGuardAsync
                    // restarts the watchdog, whose next tick takes the guard branch.
                    if (_killSwitch && !_userStop) await EngageGuardAsync().ConfigureAwait(false);
                    return; // вернётся сам
                }

                // Интернет есть, а сервер мёртв → ищем другой.
                if (node == null)
                {
                    // Узла нет — с «блокировкой» ищем сервер заново.
                    if (_killSwitch && !_userStop) await ReconnectAsync(null).ConfigureAwait(false);
                    return;
                }
                // A second failed check while the internet works counts against the node before
                // switching away from it.
                _memory.MarkFail(_network, node.GroupKey, node.Key, NowMs());
                Emit("watchdog_fail", node.Key, node, success: false);
                // The avoided node goes last in each list. The attempt stops this watchdog and a
                // successful node starts a new one.
                await ReconnectAsync(node.Key).ConfigureAwait(false);
            }
            catch { /* проверка живучести — не критичный процесс */ }
            finally { _checking = false; }
        }

        /// <summary>
        /// Any node of the group matching a recommended host is enough.
        /// </summary>
        private bool GroupHasRecommendedHost(ServerGroup g)
        {
            if (g == null || _recommendedHosts.Count == 0) return false;
            return g.Nodes.Any(n => HostMatches(n, _recommendedHosts));
        }

        /// <summary>
        /// Stable move-to-end: [a, b, c] avoiding b gives [a, c, b].
        /// </summary>
        private static List<ServerNode> Avoid(List<ServerNode> nodes, string avoidKey)
        {
            if (avoidKey == null) return nodes;
            return nodes.Where(n => n.Key != avoidKey).Concat(nodes.Where(n => n.Key == avoidKey)).ToList();
        }

        /// <summary>
        /// Stable partition with matches first. It returns the list unchanged when there are no
        /// hosts, fewer than minCount nodes or no match; e.g. minCount 2 with one node leaves it as
        /// is.
        /// </summary>
        private static List<ServerNode> PreferHosts(List<ServerNode> nodes, List<string> hosts, int minCount)
        {
            if (hosts.Count == 0 || nodes.Count < minCount) return nodes;
            var preferred = nodes.Where(n => HostMatches(n, hosts)).ToList();
            if (preferred.Count == 0) return nodes;
            return preferred.Concat(nodes.Where(n => !HostMatches(n, hosts))).ToList();
        }

        /// <summary>
        /// Ranking-supplied no-ads hosts take precedence. If hosts are given but none match, the
        /// order stays unchanged rather than falling back to titles. Only without such hosts are
        /// group or node titles used, and that path dedupes by node key.
        /// </summary>
        private List<ServerNode> PreferYoutube(List<ServerNode> nodes)
        {
            if (nodes == null || nodes.Count == 0) return nodes;
            if (_youtubeNoAdsHosts.Count > 0)
                return nodes.Any(n => HostMatches(n, _youtubeNoAdsHosts)) ? PreferHosts(nodes, _youtubeNoAdsHosts, minCount: 1) : nodes;
            var preferred = nodes.Where(n => ServerNodes.IsYoutubeNoAdsGroup(n.GroupTitle) || ServerNodes.IsYoutubeNoAdsGroup(n.Title)).ToList();
            if (preferred.Count == 0) return nodes;
            var set = new HashSet<string>(preferred.Select(n => n.Key));
            return preferred.Concat(nodes.Where(n => !set.Contains(n.Key))).ToList();
        }

        /// <summary>
        /// Same rule as PreferYoutube for one node: the host list when present, otherwise titles.
        /// </summary>
        private bool IsYoutubePreferred(ServerNode n)
        {
            if (n == null) return false;
            if (_youtubeNoAdsHosts.Count > 0) return HostMatches(n, _youtubeNoAdsHosts);
            return ServerNodes.IsYoutubeNoAdsGroup(n.GroupTitle) || ServerNodes.IsYoutubeNoAdsGroup(n.Title);
        }

        /// <summary>
        /// With a host list, a group qualifies if any node matches; without one, only the group
        /// title is checked.
        /// </summary>
        private bool GroupIsYoutubePreferred(ServerGroup g)
        {
            if (g == null) return false;
            if (_youtubeNoAdsHosts.Count > 0) return g.Nodes.Any(n => HostMatches(n, _youtubeNoAdsHosts));
            return ServerNodes.IsYoutubeNoAdsGroup(g.Title);
        }

        /// <summary>
        /// Text before '|' and then before ':', trimmed and lowercased. For example
        /// "Srv.Example.org:8443|abc" gives "srv.example.org"; a null key gives "".
        /// </summary>
        private static string HostOf(ServerNode n)
        {
            return (n.Key ?? "").Split('|')[0].Split(':')[0].Trim().ToLowerInvariant();
        }

        private static bool IsIp(string host)
        {
            System.Net.IPAddress ip;
            return System.Net.IPAddress.TryParse(host, out ip);
        }

        /// <summary>
        /// Matches in either direction on dot boundaries: host "eu1.cdn.example.com" matches entry
        /// "cdn.example.com", and host "example.com" matches entry "eu1.example.com".
        /// </summary>
        private static bool HostMatches(ServerNode n, List<string> hosts)
        {
            if (hosts == null || hosts.Count == 0) return false;
            string host = HostOf(n);
            return hosts.Any(h => host == h || host.EndsWith("." + h) || h.EndsWith("." + host));
        }

        /// <summary>
        /// Null input gives an empty list; blanks are dropped and duplicates removed after
        /// lowercasing.
        /// </summary>
        private static List<string> Clean(IEnumerable<string> src)
        {
            return (src ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim().ToLowerInvariant()).Distinct().ToList();
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, the time base passed to every NodeMemory call.
        /// </summary>
        private static long NowMs()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Builds one flat event per call from the current context, with ts in whole seconds. Node
        /// fields, success and rtt are added only when given, and sink errors are swallowed.
        /// </summary>
        private void Emit(string type, string detail = null, ServerNode node = null, bool? success = null, int? rttMs = null)
        {
            TelemetrySink sink = OnTelemetry;
            if (sink == null) return;
            var evt = new Dictionary<string, object>
            {
                { "type", type },
                { "detail", detail },
                { "mode", _engine.Mode.ToString().ToLowerInvariant() },
                { "group", SelectedGroupKey },
                { "filter_mode", _filterMode },
                { "excluded_count", _excluded.Count },
                { "included_count", _included.Count },
                { "kill_switch", _killSwitch },
                { "platform", "windows" },
                { "network_id", _network },
                { "ts", NowMs() / 1000L },
            };
            if (node != null)
            {
                evt["node_key"] = node.Key;
                evt["node_title"] = node.Title;
                evt["group_key"] = node.GroupKey;
            }
            if (success != null) evt["success"] = success.Value;
            if (rttMs != null) evt["rtt_ms"] = rttMs.Value;
            try { sink(evt); } catch { }
        }

        /// <summary>
        /// Accepts only a JSON array; blank input, other JSON or parse errors give an empty set.
        /// Elements go through Convert.ToString and are trimmed, so [" app.exe ", 5] gives
        /// {"app.exe", "5"}, compared case-insensitively.
        /// </summary>
        private static HashSet<string> DecodeSet(string json)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(json)) return set;
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var arr = ser.DeserializeObject(json) as object[];
                if (arr == null) return set;
                foreach (object o in arr)
                {
                    string s = Convert.ToString(o);
                    if (!string.IsNullOrWhiteSpace(s)) set.Add(s.Trim());
                }
            }
            catch { }
            return set;
        }

        /// <summary>
        /// Ordered candidates for one attempt. First, when set, is probed and tried on its own
        /// before Rest goes through the batch probe.
        /// </summary>
        private sealed class Plan
        {
            public ServerNode First;
            public List<ServerNode> Rest = new List<ServerNode>();
        }

        /// <summary>
        /// Sorted case-insensitively, so the same set always encodes to the same JSON array.
        /// </summary>
        private static string EncodeSet(HashSet<string> set)
        {
            var arr = set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(arr);
        }
    }
}
