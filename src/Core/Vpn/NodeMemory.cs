/*
 * Remembers, per network and group, which server node last worked and when each node last
 * succeeded or failed. Order and CanFastPath use that to rank nodes and to decide on a direct try,
 * while MarkOk and MarkFail update it. Prune forgets stale entries, and Serialize and Deserialize
 * round-trip everything as JSON. Three maps share the state: stats per network and group, a
 * per-group pin valid on any network, and the last group used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using TordaNia.Core.Nodes;

namespace TordaNia.Core.Vpn
{
    internal sealed class NodeMemory
    {
        public const int FailStreakLimit = 2;
        public const long CooldownMs = 10 * 60 * 1000;
        /// <summary>
        /// Thirty days, that is 2,592,000,000 ms, which exceeds int range, so the 30L keeps the
        /// product in long arithmetic.
        /// </summary>
        const long ForgetAfterMs = 30L * 24 * 3600 * 1000;

        readonly Dictionary<string, GroupMemory> _groups = new Dictionary<string, GroupMemory>(StringComparer.Ordinal);
        /// <summary>
        /// Last group per network, plus a "" slot holding the most recent group from any network.
        /// </summary>
        readonly Dictionary<string, string> _lastGroups = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Group key to the node of the latest success on any network; consulted when the current
        /// network has no pin.
        /// </summary>
        readonly Dictionary<string, string> _anyNetworkPins = new Dictionary<string, string>(StringComparer.Ordinal);

        // Ключи в разных режимах — разные пространства.
        static string Scope(string network, string groupKey) => network + "|" + groupKey;

        /// <summary>
        /// Returns null instead of creating an entry; only Ensure creates groups.
        /// </summary>
        public GroupMemory GroupFor(string network, string groupKey)
        {
            GroupMemory mem;
            return _groups.TryGetValue(Scope(network, groupKey), out mem) ? mem : null;
        }

        /// <summary>
        /// The network's own pin wins; otherwise the cross-network pin, with a null group key
        /// looked up as "".
        /// </summary>
        public string PinnedFor(string network, string groupKey)
        {
            GroupMemory mem = GroupFor(network, groupKey);
            if (mem != null && mem.Pinned != null) return mem.Pinned;
            string p;
            return _anyNetworkPins.TryGetValue(groupKey ?? "", out p) ? p : null;
        }

        /// <summary>
        /// True only for the pinned node, and only if it has no streak or its last failure is
        /// CooldownMs old. Example: streak 1, failed 300,000 ms ago gives false. Unlike Order, a
        /// single failure blocks this.
        /// </summary>
        public bool CanFastPath(string network, string groupKey, string nodeKey, long nowMs)
        {
            if (PinnedFor(network, groupKey) != nodeKey) return false;
            NodeStats st = StatsFor(network, groupKey, nodeKey);
            return st == null || st.FailStreak <= 0 || nowMs - st.FailAt >= CooldownMs;
        }

        /// <summary>
        /// An unknown network falls back to the "" slot, which every MarkOk sets.
        /// </summary>
        public string LastGroupFor(string network)
        {
            string g;
            if (_lastGroups.TryGetValue(network ?? "", out g)) return g;
            return _lastGroups.TryGetValue("", out g) ? g : null;
        }

        public NodeStats StatsFor(string network, string groupKey, string nodeKey)
        {
            GroupMemory mem = GroupFor(network, groupKey);
            NodeStats st;
            return mem != null && mem.Nodes.TryGetValue(nodeKey, out st) ? st : null;
        }

        /// <summary>
        /// Sorts a copy by: not cooling, network pin, cross-network pin, newest OkAt, fewest
        /// failures, then original index, so ties keep list order. Example: A with streak 2 failed
        /// a minute ago, B pinned, C without stats gives B, C, A.
        /// </summary>
        public List<ServerNode> Order(ServerGroup group, long nowMs, string network)
        {
            GroupMemory mem = GroupFor(network, group.Key);
            string pinned = mem != null ? mem.Pinned : null;
            string fallbackPin; _anyNetworkPins.TryGetValue(group.Key, out fallbackPin);

            Func<string, NodeStats> stats = key =>
                mem != null && mem.Nodes.TryGetValue(key, out var st) ? st : null;

            // Cooling needs FailStreakLimit failures within the cooldown; it outranks the pin, so
            // a cooling pinned node sorts below every other node.
            Func<string, bool> cooling = key =>
            {
                NodeStats st = stats(key);
                return st != null && st.FailStreak >= FailStreakLimit && nowMs - st.FailAt < CooldownMs;
            };

            Func<string, int> rank = key => key == pinned ? 0 : key == fallbackPin ? 1 : 2;
            return group.Nodes
                .Select((n, i) => new { n, i })
                .OrderBy(x => cooling(x.n.Key) ? 1 : 0)
                .ThenBy(x => rank(x.n.Key))
                .ThenByDescending(x => stats(x.n.Key) != null ? stats(x.n.Key).OkAt : 0)
                .ThenBy(x => stats(x.n.Key) != null ? stats(x.n.Key).FailStreak : 0)
                .ThenBy(x => x.i)
                .Select(x => x.n)
                .ToList();
        }

        /// <summary>
        /// Success resets the streak and pins the node both for this network and across networks.
        /// It also marks the group as last used for this network and for the "" slot.
        /// </summary>
        public void MarkOk(string network, string groupKey, string nodeKey, int delayMs, long nowMs)
        {
            GroupMemory mem = Ensure(network, groupKey);
            NodeStats st = EnsureStats(mem, nodeKey);
            st.OkAt = nowMs; st.FailStreak = 0; st.DelayMs = delayMs;
            mem.Pinned = nodeKey;
            // Фолбэк переживает смену режима
            _anyNetworkPins[groupKey] = nodeKey;
            _lastGroups[network] = groupKey; _lastGroups[""] = groupKey;
        }

        /// <summary>
        /// OkAt, DelayMs and the pin stay, so a failing pinned node keeps its rank until it cools
        /// or another node succeeds.
        /// </summary>
        public void MarkFail(string network, string groupKey, string nodeKey, long nowMs)
        {
            NodeStats st = EnsureStats(Ensure(network, groupKey), nodeKey);
            st.FailAt = nowMs; st.FailStreak++;
        }

        /// <summary>
        /// Drops a node once both its last success and failure are older than ForgetAfterMs, unless
        /// it is pinned. It then drops groups with no pin and no nodes. The keys are first copied
        /// with ToList because a dictionary cannot change while enumerated. _lastGroups and
        /// _anyNetworkPins are untouched.
        /// </summary>
        public void Prune(long nowMs)
        {
            foreach (GroupMemory mem in _groups.Values)
                foreach (string k in mem.Nodes.Where(kv => kv.Key != mem.Pinned
                        && nowMs - Math.Max(kv.Value.OkAt, kv.Value.FailAt) > ForgetAfterMs)
                    .Select(kv => kv.Key).ToList())
                    mem.Nodes.Remove(k);
            foreach (string k in _groups.Where(kv => kv.Value.Pinned == null
                    && kv.Value.Nodes.Count == 0).Select(kv => kv.Key).ToList())
                _groups.Remove(k);
        }

        GroupMemory Ensure(string network, string groupKey)
        {
            string key = Scope(network, groupKey);
            GroupMemory mem;
            if (!_groups.TryGetValue(key, out mem)) _groups[key] = mem = new GroupMemory();
            return mem;
        }
        static NodeStats EnsureStats(GroupMemory mem, string nodeKey)
        {
            NodeStats st;
            if (!mem.Nodes.TryGetValue(nodeKey, out st)) mem.Nodes[nodeKey] = st = new NodeStats();
            return st;
        }

        /// <summary>
        /// Writes sections last, any and groups, and each node becomes ok, fail, streak and delay;
        /// Deserialize reads these same names.
        /// </summary>
        public string Serialize()
        {
            var groups = new Dictionary<string, object>();
            foreach (KeyValuePair<string, GroupMemory> kv in _groups)
            {
                var nodes = new Dictionary<string, object>();
                foreach (KeyValuePair<string, NodeStats> ns in kv.Value.Nodes)
                    nodes[ns.Key] = new Dictionary<string, object>
                        { { "ok", ns.Value.OkAt }, { "fail", ns.Value.FailAt }, { "streak", ns.Value.FailStreak }, { "delay", ns.Value.DelayMs } };
                groups[kv.Key] = new Dictionary<string, object> { { "pinned", kv.Value.Pinned }, { "nodes", nodes } };
            }
            // JavaScriptSerializer cannot read back an empty key, so the "" slot is stored as "*".
            var root = new Dictionary<string, object>
                { { "last", _lastGroups.ToDictionary(kv => kv.Key.Length > 0 ? kv.Key : "*", kv => kv.Value) }, { "any", _anyNetworkPins }, { "groups", groups } };
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(root);
        }

        /// <summary>
        /// Blank input, JSON without groups, or any exception gives an empty memory; an exception
        /// also discards whatever was already read. The "*" key returns to the "" slot.
        /// </summary>
        public static NodeMemory Deserialize(string json)
        {
            var mem = new NodeMemory();
            if (string.IsNullOrWhiteSpace(json)) return mem;
            try
            {
                var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json)
                    as Dictionary<string, object>;
                if (root == null || !root.ContainsKey("groups")) return mem;   // чужой файл — чистый лист
                CopyStrings(root, "last", mem._lastGroups);
                string anyLast;
                if (mem._lastGroups.TryGetValue("*", out anyLast)) { mem._lastGroups.Remove("*"); mem._lastGroups[""] = anyLast; }
                CopyStrings(root, "any", mem._anyNetworkPins);
                var groups = root["groups"] as Dictionary<string, object>;
                if (groups == null) return mem;
                foreach (KeyValuePair<string, object> kv in groups)
                {
                    var g = kv.Value as Dictionary<string, object>;
                    if (g == null) continue;
                    var group = new GroupMemory();
                    object pinned;
                    if (g.TryGetValue("pinned", out pinned) && pinned != null) group.Pinned = Convert.ToString(pinned);
                    object nodesObj;
                    var nodes = g.TryGetValue("nodes", out nodesObj) ? nodesObj as Dictionary<string, object> : null;
                    if (nodes != null)
                        foreach (KeyValuePair<string, object> ns in nodes)
                        {
                            var m = ns.Value as Dictionary<string, object>;
                            // Missing or unparsable fields become 0 via Long.
                            if (m != null) group.Nodes[ns.Key] = new NodeStats {
                                OkAt = Long(m, "ok"), FailAt = Long(m, "fail"), FailStreak = (int)Long(m, "streak"), DelayMs = (int)Long(m, "delay") };
                        }
                    mem._groups[kv.Key] = group;
                }
            }
            catch { return new NodeMemory(); }   // битый файл не роняет VPN: начинаем с чистого листа
            return mem;
        }

        /// <summary>
        /// Copies a string section, skipping null values.
        /// </summary>
        static void CopyStrings(Dictionary<string, object> raw, string key, Dictionary<string, string> dst)
        {
            object o;
            var section = raw.TryGetValue(key, out o) ? o as Dictionary<string, object> : null;
            if (section == null) return;
            foreach (KeyValuePair<string, object> kv in section)
                if (kv.Value != null) dst[kv.Key] = Convert.ToString(kv.Value);
        }
        /// <summary>
        /// Parsing the string form accepts whichever integer type the serializer produced; anything
        /// else yields 0.
        /// </summary>
        static long Long(Dictionary<string, object> m, string k)
        {
            object v; long n;
            return m.TryGetValue(k, out v) && v != null && long.TryParse(Convert.ToString(v), out n) ? n : 0;
        }
    }
}
