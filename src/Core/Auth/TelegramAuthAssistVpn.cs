using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TordaNia.Core.Nodes;
using TordaNia.Core.Vpn;

namespace TordaNia.Core.Auth
{
    /// <summary>
    /// Временное окно VPN для обхода geo-гейта экрана входа в Telegram (Windows).
    /// В течение окна перемещается только Telegram (per-app режим).
    /// Режим автоподбора: перебираем серверы профиля подписки до первого работающего.
    /// </summary>
    internal sealed class TelegramAuthAssistVpn
    {
        // Имена процессов Telegram Desktop-ветвей, которые нужно перевести в окно авторизации.
        private static readonly string[] WindowsTelegramProcesses = new[]
        {
            "Telegram.exe", "Telegram Desktop.exe", "Kotatogram.exe", "Unigram.exe"
        };

        // Нагрузка автоподбора: серии по 8 зондов,
        // таймаут одного сервера 4 с, общий бюджет автоподбора 12 с.
        private const int ProbeBatch = 8;
        private const int ProbeTimeoutMs = 4000;
        private const int ProbeBudgetMs = 12000;
        /// <summary>URL проверки доступности сервера.</summary>
        private const string CheckUrl = "https://www.gstatic.com/generate_204";

        private readonly WindowsVpnEngine _engine;
        private CancellationTokenSource _cts;
        // The user's own apps filter, set aside while the Telegram-only rule is on the engine.
        private AppFilterOptions _userFilter;
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _ser =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

        public TelegramAuthAssistVpn(WindowsVpnEngine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// Запуск окна авторизации: сначала автоподбор по профилям, затем резервная конфигурация.
        /// Возвращает true, если окно авторизации включено.
        /// </summary>
        public async Task<bool> StartAsync(Dictionary<string, object> assist)
        {
            if (assist == null) return false;
            object en;
            if (!assist.TryGetValue("enabled", out en) || !IsTruthy(en)) return false;
            var maxSec = 90;
            object maxObj;
            // If max_seconds fails to parse, TryParse sets maxSec to 0, so the clamp below turns
            // it into 30. A value of 500 becomes 180, and a missing key keeps 90.
            if (assist.TryGetValue("max_seconds", out maxObj)) int.TryParse(Convert.ToString(maxObj), out maxSec);
            maxSec = Math.Max(30, Math.Min(180, maxSec)); // 30–180 секунд
            var recommendedHosts = ReadHosts(assist, "recommended_hosts");

            // 1) Profile/group automatic probing first.
            var profiles = ReadProfiles(assist);
            if (profiles.Count > 0)
            {
                // The fallback config runs only if no probed server manages to start.
                if (await StartAutoAsync(profiles, recommendedHosts, maxSec).ConfigureAwait(false)) return true;
            }

            // 2) Only when probing produced nothing — start the fallback config.
            object cfgObj;
            if (assist.TryGetValue("config", out cfgObj) && cfgObj is Dictionary<string, object>)
            {
                return await StartSingleAsync((Dictionary<string, object>)cfgObj, maxSec).ConfigureAwait(false);
            }
            return false;
        }

        /// <summary>
        /// Режим автоподбора: серверы групп подписки проверяются пачками по 8;
        /// рабочие серверы пачки пробуются по возрастанию результата зонда до первого успешного запуска.
        /// Recommended hosts — boost candidate ordering, not a pre-bypass before probing.
        /// </summary>
        private async Task<bool> StartAutoAsync(List<Dictionary<string, object>> profiles,
            List<string> recommendedHosts, int maxSec)
        {
            // The node parser takes a JSON string, so the profiles are serialized back to JSON
            // first.
            var nodes = ServerNodes.ParseSubscriptionNodes(_ser.Serialize(profiles));
            // Russia-группы не тестируем и не выбираем.
            var groups = ServerNodes.GroupNodes(nodes)
                .Where(g => !ServerNodes.IsRussiaGroup(g.Key) && !ServerNodes.IsRussiaGroup(g.Title))
                .ToList();
            if (groups.Count == 0) return false;

            // An empty candidate list means every group was empty, so there is nothing to probe.
            var candidates = AutoCandidates(groups, recommendedHosts);
            if (candidates.Count == 0) return false;

            // Общий бюджет автоподбора.
            var deadline = DateTime.UtcNow.AddMilliseconds(ProbeBudgetMs);
            // This loop takes batches of 8 candidates in the order set by AutoCandidates.
            for (var i = 0; i < candidates.Count; i += ProbeBatch)
            {
                // The deadline is checked only between steps. A batch already started can run up
                // to ProbeTimeoutMs past the 12 s budget, and a server start can run past it too.
                if (DateTime.UtcNow > deadline) break;
                var batch = candidates.Skip(i).Take(ProbeBatch).ToList();
                Dictionary<int, int> probed;
                try
                {
                    // The result maps an index within the batch to a probe score. Indices that are
                    // missing, or that have a score of 0 or less, count as failed.
                    probed = await _engine.ProbeAsync(batch, CheckUrl, ProbeTimeoutMs).ConfigureAwait(false);
                }
                catch
                {
                    // If a batch throws, it is skipped and probing moves on to the next batch
                    // while the budget allows.
                    continue;
                }
                var ordered = new List<KeyValuePair<ServerNode, int>>();
                for (var j = 0; j < batch.Count; j++)
                {
                    int sc;
                    if (probed != null && probed.TryGetValue(j, out sc) && sc > 0) ordered.Add(new KeyValuePair<ServerNode, int>(batch[j], sc));
                }
                // Lower scores are tried first. Only servers from the current batch are compared,
                // not all candidates.
                ordered.Sort((a, b) => a.Value.CompareTo(b.Value)); // по возрастанию результата зонда
                foreach (var pick in ordered)
                {
                    if (DateTime.UtcNow > deadline) break;
                    // If a start fails, the next server in the ordered list is tried.
                    // StartSingleAsync stops any earlier session before each attempt.
                    if (await StartSingleAsync(pick.Key.Config, maxSec).ConfigureAwait(false)) return true;
                }
            }
            return false;
        }

        /// <summary>Candidate order: round-robin across subscription groups, groups with recommended hosts first;
        /// nodes on recommended hosts are then moved ahead of the rest.</summary>
        private static List<ServerNode> AutoCandidates(List<ServerGroup> groups, List<string> recommendedHosts)
        {
            // This ordering is stable. Groups that contain a recommended host come first, and
            // otherwise the original group order is kept.
            var sortedGroups = groups
                .Select((g, i) => new { g, i, score = GroupHasRecommended(g, recommendedHosts) ? 1 : 0 })
                .OrderByDescending(x => x.score)
                .ThenBy(x => x.i)
                .Select(x => x.g)
                .ToList();

            var ordered = new List<ServerNode>();
            var maxLen = 0;
            foreach (var g in sortedGroups) if (g.Nodes.Count > maxLen) maxLen = g.Nodes.Count;
            // Nodes are taken round-robin by index. For groups A(a0,a1,a2) and B(b0), the result
            // is a0,b0,a1,a2.
            for (var index = 0; index < maxLen; index++)
                foreach (var g in sortedGroups)
                    if (index < g.Nodes.Count) ordered.Add(g.Nodes[index]);

            // Without recommended hosts, or with fewer than 2 nodes, the round-robin order is
            // returned unchanged.
            if (recommendedHosts == null || recommendedHosts.Count == 0 || ordered.Count < 2) return ordered;
            // This is a stable partition: matching nodes move ahead, and round-robin order is kept
            // within each part.
            return ordered.Where(n => HostMatches(n, recommendedHosts)).Concat(ordered.Where(n => !HostMatches(n, recommendedHosts))).ToList();
        }

        private static bool GroupHasRecommended(ServerGroup g, List<string> hosts)
        {
            if (hosts == null || hosts.Count == 0) return false;
            return g.Nodes.Any(n => HostMatches(n, hosts));
        }

        private static bool HostMatches(ServerNode n, List<string> hosts)
        {
            // The host is the part of Key before the first '|' and then before the first ':'.
            // "Edge.Example.com:443|x" gives "edge.example.com".
            var h = (n.Key ?? "").Split('|')[0].Split(':')[0].ToLowerInvariant();
            foreach (var x in hosts)
                if (h == x || h.EndsWith("." + x) || x.EndsWith("." + h)) return true;
            return false;
        }

        /// <summary>Start a single config in per-app (Telegram-only) VPN mode with an auto-timer.</summary>
        private async Task<bool> StartSingleAsync(Dictionary<string, object> cfgObj, int maxSec)
        {
            if (cfgObj == null) return false;
            // Stopping first cancels the timer of any previous session, so that timer cannot shut
            // down the new one.
            await StopAsync().ConfigureAwait(false);
            var cfg = _ser.Serialize(cfgObj);
            // Якорим per-app только на известные процессы Telegram.
            _userFilter = _engine.Filter;
            _engine.SetAppFilter(new AppFilterOptions
            {
                IncludedProcessNames = new List<string>(WindowsTelegramProcesses),
            });
            try
            {
                await _engine.StartAsync(cfg).ConfigureAwait(false);
            }
            catch
            {
                // The user's filter is put back so that a later start or a normal system connection
                // does not inherit the Telegram-only rule.
                _engine.SetAppFilter(_userFilter);
                _userFilter = null;
                return false;
            }
            var cts = _cts = new CancellationTokenSource();
            var token = cts.Token;
            // This is the auto-off timer. When the token is cancelled, the delay throws and the
            // task returns without stopping the engine.
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(TimeSpan.FromSeconds(maxSec), token).ConfigureAwait(false); }
                catch { return; } // отмена — штатный выход
                // Only a timer whose session still owns _cts stops: a newer session has replaced it.
                if (Interlocked.CompareExchange(ref _cts, null, cts) != cts) return;
                // Errors from stopping are swallowed, because no caller is waiting on this
                // background task.
                try { await StopAsync().ConfigureAwait(false); } catch { }
            }, token);
            return true;
        }

        public async Task StopAsync()
        {
            try { _cts?.Cancel(); } catch { }
            // _cts is cleared even if Cancel throws, so the next start creates a new source.
            _cts = null;
            // The user's filter is put back before the engine stops, so it is in place even if
            // StopAsync throws; with no Telegram-only rule on, the filter is left as it is.
            if (_userFilter != null) { _engine.SetAppFilter(_userFilter); _userFilter = null; }
            try { await _engine.StopAsync().ConfigureAwait(false); }
            catch { }
        }

        public static Dictionary<string, object> ParseAssist(Dictionary<string, object> started)
        {
            if (started == null) return null;
            object assist;
            if (!started.TryGetValue("assist", out assist)) return null;
            return assist as Dictionary<string, object>;
        }

        private static List<Dictionary<string, object>> ReadProfiles(Dictionary<string, object> assist)
        {
            var list = new List<Dictionary<string, object>>();
            object raw;
            if (!assist.TryGetValue("profiles", out raw) || raw == null) return list;
            // JavaScriptSerializer can return a JSON array as object[] or as ArrayList, so both
            // are accepted. Items that are not objects are dropped.
            object[] items = raw as object[];
            if (items == null)
            {
                var al = raw as System.Collections.ArrayList;
                if (al != null) items = al.ToArray();
            }
            if (items == null) return list;
            foreach (var o in items)
            {
                var d = o as Dictionary<string, object>;
                if (d != null) list.Add(d);
            }
            return list;
        }

        private static List<string> ReadHosts(Dictionary<string, object> assist, string key)
        {
            var list = new List<string>();
            object raw;
            if (!assist.TryGetValue(key, out raw) || raw == null) return list;
            object[] items = raw as object[];
            if (items == null)
            {
                var al = raw as System.Collections.ArrayList;
                if (al != null) items = al.ToArray();
            }
            if (items == null) return list;
            foreach (var o in items)
            {
                var s = Convert.ToString(o);
                // Hosts are trimmed and lowercased here, because HostMatches compares them
                // directly with the lowercased node host.
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s.Trim().ToLowerInvariant());
            }
            return list;
        }

        private static bool IsTruthy(object v)
        {
            if (v == null) return false;
            if (v is bool) return (bool)v;
            var s = Convert.ToString(v);
            // Only bool true, "1" or "true" in any case count as true. Values such as "yes" or 2
            // count as false.
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
