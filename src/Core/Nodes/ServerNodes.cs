/*
 * Turns a subscription body of xray configs into ServerNode entries and groups them for display.
 * ParseSubscriptionNodes picks each config's main proxy outbound and reads its endpoint. It builds
 * a node key and derives a group title by stripping a trailing number from the remarks. GroupNodes
 * then collects nodes by that lowercase group key. The remaining helpers classify or tidy titles
 * by matching text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TordaNia.Core.Nodes
{
    /// <summary>
    /// Разбор подписки (JSON-массив конфигов xray, у каждого remarks) в узлы и группы.
    /// "🇬🇧 Великобритания 1" и "🇬🇧 Великобритания 2" — одна группа "🇬🇧 Великобритания".
    /// </summary>
    internal static class ServerNodes
    {
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // Номер сервера в конце названия: "Германия 2", "Германия #2", "Германия - 02", "Германия №3".
        private static readonly Regex TrailingNumber = new Regex(@"[\s\-#№]*\d+\s*$");
        /// <summary>
        /// Matches any bracketed segment, such as "[VIP]", for removal in FriendlyTitle.
        /// </summary>
        private static readonly Regex Tags = new Regex(@"\[[^\]]*\]");
        private static readonly Regex Spaces = new Regex(@"\s+");

        /// <summary>Узлы подписки по порядку; конфиг без прокси-outbound пропускается. Не JSON — пустой список.</summary>
        public static List<ServerNode> ParseSubscriptionNodes(string body)
        {
            var nodes = new List<ServerNode>();
            if (string.IsNullOrWhiteSpace(body)) return nodes;
            object root;
            try { root = Ser.DeserializeObject(body.Trim()); }
            catch { return nodes; }
            // A single object is accepted as one config. A JSON string deserializes to a string,
            // which is IEnumerable of chars, hence the extra check.
            IEnumerable configs = root is Dictionary<string, object> single ? new object[] { single } : root as IEnumerable;
            if (configs == null || root is string) return nodes;
            // Array entries that are not objects are skipped silently.
            foreach (var config in configs.OfType<Dictionary<string, object>>())
            {
                Dictionary<string, object> main = MainProxyOutbound(config);
                if (main == null) continue;
                string host, port;
                Endpoint(main, out host, out port);
                string title = Str(config, "remarks");
                // If remarks are missing, the endpoint host becomes the title, and without a host
                // the fixed fallback is used.
                if (string.IsNullOrWhiteSpace(title)) title = host.Length > 0 ? host : "Сервер";
                title = title.Trim();
                // "Германия - 02" gives the group title "Германия".
                string groupTitle = GroupTitle(title);
                // The key joins endpoint, protocol and title, for example "host:443|vless|Germany
                // 2", so nodes that share a server but have different titles stay distinct.
                nodes.Add(new ServerNode
                {
                    Key = host + ":" + port + "|" + Str(main, "protocol") + "|" + title,
                    Title = title,
                    GroupKey = groupTitle.ToLowerInvariant(),
                    GroupTitle = groupTitle,
                    Config = config,
                });
            }
            return nodes;
        }

        /// <summary>Группы в порядке первого появления; узлы внутри — в порядке подписки.</summary>
        public static List<ServerGroup> GroupNodes(IEnumerable<ServerNode> nodes)
        {
            // The group title comes from the first node seen. "Германия 1" and "германия 2" share
            // the key "германия", so the group is titled "Германия 1"'s group title, "Германия".
            var groups = new List<ServerGroup>();
            var byKey = new Dictionary<string, ServerGroup>(StringComparer.Ordinal);
            foreach (ServerNode n in nodes ?? Enumerable.Empty<ServerNode>())
            {
                ServerGroup g;
                // A null GroupKey is filed under "", so all such nodes land in one group.
                if (!byKey.TryGetValue(n.GroupKey ?? "", out g))
                {
                    g = new ServerGroup { Key = n.GroupKey, Title = n.GroupTitle };
                    byKey[n.GroupKey ?? ""] = g;
                    groups.Add(g);
                }
                g.Nodes.Add(n);
            }
            return groups;
        }

        /// <summary>Outbound с тегом proxy, иначе первый, который не freedom/blackhole/dns.</summary>
        public static Dictionary<string, object> MainProxyOutbound(Dictionary<string, object> config)
        {
            object raw;
            // Missing, string or non-list outbounds give null, and ParseSubscriptionNodes then
            // skips that config.
            if (config == null || !config.TryGetValue("outbounds", out raw) || !(raw is IEnumerable) || raw is string) return null;
            var outbounds = ((IEnumerable)raw).OfType<Dictionary<string, object>>().ToList();
            // The "proxy" tag match is exact and case-sensitive. The protocol fallback below
            // lowercases first and ignores outbounds with no protocol.
            Dictionary<string, object> tagged = outbounds.FirstOrDefault(o => Str(o, "tag") == "proxy");
            if (tagged != null) return tagged;
            return outbounds.FirstOrDefault(o =>
            {
                string p = Str(o, "protocol").ToLowerInvariant();
                return p.Length > 0 && p != "freedom" && p != "blackhole" && p != "dns";
            });
        }

        /// <summary>Группа (ключ или название) российских серверов.</summary>
        public static bool IsRussiaGroup(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            string l = s.ToLowerInvariant();
            // The flag emoji is looked for in the original string and the words in the lowercase
            // copy.
            return s.Contains("🇷🇺") || l.Contains("росси") || l.Contains("russia");
        }

        public static bool IsYoutubeNoAdsGroup(string title)
        {
            if (string.IsNullOrEmpty(title)) return false;
            string l = title.ToLowerInvariant();
            return l.Contains("youtube") || l.Contains("ютуб") || l.Contains("без рекламы") || l.Contains("no ads");
        }

        /// <summary>Название для людей: без служебных пометок в [скобках] и лишних пробелов/разделителей.</summary>
        public static string FriendlyTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return title;
            // "[VIP] Germany | " becomes " Germany | " after tag removal, then "Germany |" after
            // the trim, then "Germany". A title that strips to nothing, such as "[test]", comes
            // back only trimmed.
            string t = Spaces.Replace(Tags.Replace(title, " "), " ").Trim().Trim('|', '-', '•', '·', ' ');
            return t.Length > 0 ? t : title.Trim();
        }

        /// <summary>Название группы: название сервера без номера в конце.</summary>
        private static string GroupTitle(string title)
        {
            string g = TrailingNumber.Replace(title, "").Trim();
            // A title that is only a number, such as "42", strips to empty and keeps "42" as its
            // group.
            return g.Length > 0 ? g : title;
        }

        private static void Endpoint(Dictionary<string, object> outbound, out string host, out string port)
        {
            // Without settings, host and port stay empty, and the node title falls back as
            // described above.
            host = ""; port = "";
            object settingsRaw;
            var settings = outbound.TryGetValue("settings", out settingsRaw) ? settingsRaw as Dictionary<string, object> : null;
            if (settings == null) return;
            // vmess/vless — settings.vnext[0]; trojan/shadowsocks/socks/http — settings.servers[0].
            foreach (string list in new[] { "vnext", "servers" })
            {
                object v;
                // vnext is checked before servers. A list that is missing, empty or holds no
                // objects passes on to the next name.
                if (!settings.TryGetValue(list, out v) || !(v is IEnumerable) || v is string) continue;
                var first = ((IEnumerable)v).OfType<Dictionary<string, object>>().FirstOrDefault();
                if (first == null) continue;
                host = Str(first, "address").Trim().ToLowerInvariant();
                // Convert.ToString turns a numeric port such as 443 into "443" for the key.
                port = Str(first, "port").Trim();
                return;
            }
        }

        /// <summary>
        /// Returns "" instead of null, so callers can Trim and lowercase without null checks.
        /// </summary>
        private static string Str(Dictionary<string, object> map, string key)
        {
            object v;
            return map != null && map.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }
    }
}
