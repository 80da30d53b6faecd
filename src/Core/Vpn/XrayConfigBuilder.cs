/*
 * Rewrites Xray JSON configs held as nested dictionaries. BuildProxy deep-copies one node config,
 * swaps its inbounds for local socks and http listeners, repoints routing rules that named the
 * replaced inbounds, relaxes an AsIs domain strategy and makes sure a "direct" outbound exists.
 * BuildProbe merges several node configs into one, prefixing each node's outbound tags and the
 * references between them with "n<i>-" so nodes cannot collide, and routes one local http inbound
 * per node to that node's main outbound. Both builders work on deep copies, and the helpers go
 * through AsObjectList so that arrays and other enumerables are read the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TordaNia.Core.Nodes;
using JsonDict=System.Collections.Generic.Dictionary<string,object>;

namespace TordaNia.Core.Vpn
{
    // Builds modified Xray configs from a node config: local proxy inbounds, or a parallel-probe config (one local inbound per node).
    internal static class XrayConfigBuilder
    {
        /// <summary>
        /// MaxJsonLength is raised so that large configs serialize. This one instance is shared by
        /// both builders and by DeepCopy.
        /// </summary>
        static readonly System.Web.Script.Serialization.JavaScriptSerializer Ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        internal static void BindOutboundsToInterface(IList<object> outbounds, string iface)
        {
            // An empty or whitespace interface name leaves every outbound untouched.
            if (String.IsNullOrWhiteSpace(iface) || outbounds == null) return;
            foreach (JsonDict ob in outbounds.OfType<JsonDict>())
            {
                string proto = Convert.ToString(ob.ContainsKey("protocol") ? ob["protocol"] : null);
                if (proto == "blackhole" || proto == "dns") continue;
                object streamV;
                JsonDict stream = ob.TryGetValue("streamSettings", out streamV) ? streamV as JsonDict : null;
                // streamSettings and sockopt are created when missing. An outbound skipped later
                // by the proxySettings check still keeps the empty sockopt added here.
                if (stream == null) { stream = new JsonDict(); ob["streamSettings"] = stream; }
                object sockoV;
                JsonDict sockopt = stream.TryGetValue("sockopt", out sockoV) ? sockoV as JsonDict : null;
                if (sockopt == null) { sockopt = new JsonDict(); stream["sockopt"] = sockopt; }
                // An outbound that dials through another outbound is not bound itself, because the
                // outbound it dials through gets its own binding.
                if (sockopt.ContainsKey("dialerProxy") && !String.IsNullOrWhiteSpace(Convert.ToString(sockopt["dialerProxy"]))) continue;
                // outbound already egresses via its own proxy chain: don't add a conflicting interface bind
                if (ob.ContainsKey("proxySettings") && ob["proxySettings"] is JsonDict) continue;
                sockopt["interface"] = iface;
            }
        }
        public static string BuildProxy(JsonDict nodeConfig, int socksPort, int httpPort)
        {
            // Working on a copy keeps the caller's node config unchanged, because everything below
            // mutates c.
            JsonDict c = DeepCopy(nodeConfig);
            JsonDict sniffing = SniffingForRouting(FirstSniffing(c));
            // This must run before the inbounds are replaced on the next line, or the original
            // tags would be lost.
            HashSet<string> replaced = LocalProxyInboundTags(c);
            // Both inbounds hold the same sniffing dictionary object, and the serializer writes it
            // out once for each inbound.
            c["inbounds"] = new object[] {
                new JsonDict { {"tag","socks-in"}, {"listen","127.0.0.1"}, {"port",socksPort}, {"protocol","socks"},
                               {"settings",new JsonDict{{"udp",true},{"auth","noauth"}}}, {"sniffing",sniffing} },
                new JsonDict { {"tag","http-in"}, {"listen","127.0.0.1"}, {"port",httpPort}, {"protocol","http"},
                               {"settings",new JsonDict()}, {"sniffing",sniffing} }
            };
            // For example, a rule with inboundTag ["mixed-in","api"], where mixed-in was a mixed
            // inbound, becomes ["socks-in","http-in","api"].
            RetargetInboundTagRules(c, replaced, new[] { "socks-in", "http-in" });
            PreferIpIfDomainMissed(c);
            c["log"] = new JsonDict { { "loglevel", "warning" } };
            c.Remove("remarks");
            EnsureDirectOutbound(c);
            return Ser.Serialize(c);
        }
        /// <summary>
        /// ports is indexed by the node's position, so it needs at least as many entries as
        /// nodeConfigs. A skipped node still uses up its index.
        /// </summary>
        public static string BuildProbe(IList<JsonDict> nodeConfigs, IList<int> ports, string bindInterface = null)
        {
            var inbounds = new List<object>();
            var outbounds = new List<object>();
            var rules = new List<object>();
            for (int i = 0; i < nodeConfigs.Count; i++)
            {
                // For example, node 2's "proxy" outbound becomes "n2-proxy".
                string prefix = "n" + i + "-";
                JsonDict c = DeepCopy(nodeConfigs[i]);
                JsonDict main = ServerNodes.MainProxyOutbound(c);
                if (main == null) continue;
                object outV;
                List<object> outs = AsObjectList(c.TryGetValue("outbounds", out outV) ? outV : null);
                if (outs == null) continue;
                string mainTag = Convert.ToString(main.ContainsKey("tag") ? main["tag"] : null);
                string mainPrefixed = null;
                int index = 0;
                foreach (JsonDict ob in outs.OfType<JsonDict>())
                {
                    string tag = Convert.ToString(ob.ContainsKey("tag") ? ob["tag"] : null);
                    // An untagged outbound becomes "o" plus its position among the dictionary
                    // outbounds of its node, for example "o1".
                    if (String.IsNullOrEmpty(tag)) tag = "o" + index;
                    string prefixed = prefix + tag;
                    // the main outbound is the first one with the main tag; ignore later duplicates
                    if (ReferenceEquals(ob, main) || (mainPrefixed == null && tag == mainTag && !String.IsNullOrEmpty(mainTag))) mainPrefixed = prefixed;
                    ob["tag"] = prefixed;
                    PrefixDialerRefs(ob, prefix);
                    outbounds.Add(ob);
                    index++;
                }
                // Outbounds of a node whose main tag matched nothing are already in the list, but
                // no inbound routes to them.
                if (mainPrefixed == null) continue;
                string inTag = "in" + i;
                inbounds.Add(new JsonDict { {"tag",inTag}, {"listen","127.0.0.1"}, {"port",ports[i]}, {"protocol","http"}, {"settings",new JsonDict()} });
                rules.Add(new JsonDict { {"type","field"}, {"inboundTag",new object[]{inTag}}, {"outboundTag",mainPrefixed} });
            }
            // BindOutboundsToInterface skips this outbound because its protocol is blackhole.
            outbounds.Add(new JsonDict { {"tag","probe-block"}, {"protocol","blackhole"} });
            // Binding runs after prefixing, so the dialerProxy names it checks are already the
            // renamed ones.
            BindOutboundsToInterface(outbounds, bindInterface);
            return Ser.Serialize(new JsonDict {
                {"log",new JsonDict{{"loglevel","none"}}},
                {"inbounds",inbounds.ToArray()},
                {"outbounds",outbounds.ToArray()},
                {"routing",new JsonDict{{"domainStrategy","AsIs"},{"rules",rules.ToArray()}}}
            });
        }
        /// <summary>
        /// This keeps chained references inside one node. For example, a dialerProxy of "frag" in
        /// node 0 becomes "n0-frag", which matches the renamed outbound. A blank dialerProxy and a
        /// null proxySettings tag are left as they are.
        /// </summary>
        static void PrefixDialerRefs(JsonDict outbound, string prefix)
        {
            object streamV;
            JsonDict stream = outbound.TryGetValue("streamSettings", out streamV) ? streamV as JsonDict : null;
            if (stream != null)
            {
                object sockV;
                JsonDict sock = stream.TryGetValue("sockopt", out sockV) ? sockV as JsonDict : null;
                if (sock != null && sock.ContainsKey("dialerProxy") && !String.IsNullOrWhiteSpace(Convert.ToString(sock["dialerProxy"])))
                    sock["dialerProxy"] = prefix + Convert.ToString(sock["dialerProxy"]);
            }
            object proxyV;
            JsonDict proxySettings = outbound.TryGetValue("proxySettings", out proxyV) ? proxyV as JsonDict : null;
            if (proxySettings != null && proxySettings.ContainsKey("tag") && proxySettings["tag"] != null)
                proxySettings["tag"] = prefix + Convert.ToString(proxySettings["tag"]);
        }
        /// <summary>
        /// Copies the first sniffing found among the inbounds, with routeOnly forced on. Sniffed domains
        /// then feed routing without rewriting the destination. destOverride keeps only "http" and
        /// "tls", without duplicates, and falls back to both if none remain.
        /// </summary>
        static JsonDict SniffingForRouting(JsonDict raw)
        {
            // The copy keeps the node's own sniffing block unchanged, even though the result is
            // shared by both new inbounds.
            JsonDict s = raw != null ? new JsonDict(raw) : new JsonDict();
            s["enabled"] = true;
            s["routeOnly"] = true;
            var overrides = new List<object>();
            object overridesV;
            List<object> src = AsObjectList(s.TryGetValue("destOverride", out overridesV) ? overridesV : null);
            if (src != null)
            {
                // For example, ["http","tls","quic","http"] becomes ["http","tls"], while ["quic"]
                // leaves nothing and falls back to both.
                foreach (object o in src) { string v = Convert.ToString(o); if (v == "http" || v == "tls") { if (!overrides.Contains(v)) overrides.Add(v); } }
            }
            s["destOverride"] = overrides.Count > 0 ? overrides.ToArray() : new object[] { "http", "tls" };
            return s;
        }
        static void PreferIpIfDomainMissed(JsonDict c)
        {
            object routingV;
            JsonDict routing = c.TryGetValue("routing", out routingV) ? routingV as JsonDict : null;
            if (routing == null) return;
            string strat = Convert.ToString(routing.ContainsKey("domainStrategy") ? routing["domainStrategy"] : null);
            // An explicit strategy other than AsIs is kept. A config without a routing block is
            // left untouched.
            if (String.IsNullOrWhiteSpace(strat) || String.Equals(strat, "AsIs", StringComparison.OrdinalIgnoreCase))
                routing["domainStrategy"] = "IPIfNonMatch";
        }
        static JsonDict FirstSniffing(JsonDict c)
        {
            object ibV;
            List<object> inbounds = AsObjectList(c.TryGetValue("inbounds", out ibV) ? ibV : null);
            if (inbounds == null) return null;
            // Only the first inbound that has a sniffing dictionary counts, and later inbounds are
            // ignored.
            foreach (JsonDict ib in inbounds.OfType<JsonDict>()) { object s; if (ib.TryGetValue("sniffing", out s) && s is JsonDict) return (JsonDict)s; }
            return null;
        }
        static HashSet<string> LocalProxyInboundTags(JsonDict c)
        {
            var tags = new HashSet<string>(StringComparer.Ordinal);
            object ibV;
            List<object> inbounds = AsObjectList(c.TryGetValue("inbounds", out ibV) ? ibV : null);
            if (inbounds == null) return tags;
            foreach (JsonDict ib in inbounds.OfType<JsonDict>())
            {
                string proto = Convert.ToString(ib.ContainsKey("protocol") ? ib["protocol"] : null);
                string tag = Convert.ToString(ib.ContainsKey("tag") ? ib["tag"] : null);
                if (String.IsNullOrEmpty(tag)) continue;
                // Inbounds with other protocols, such as dokodemo-door, keep their tags out of the
                // set, so rules that name them stay as they are.
                if (proto == "socks" || proto == "http" || proto == "mixed") tags.Add(tag);
            }
            return tags;
        }
        static void RetargetInboundTagRules(JsonDict c, HashSet<string> replaced, string[] ours)
        {
            // If no local proxy inbound was replaced, the rules are left exactly as they were.
            if (replaced.Count == 0) return;
            object routingV;
            JsonDict routing = c.TryGetValue("routing", out routingV) ? routingV as JsonDict : null;
            if (routing == null) return;
            object rulesV;
            List<object> rules = AsObjectList(routing.TryGetValue("rules", out rulesV) ? rulesV : null);
            if (rules == null) return;
            foreach (JsonDict rule in rules.OfType<JsonDict>())
            {
                object tagsV;
                List<object> tags = AsObjectList(rule.TryGetValue("inboundTag", out tagsV) ? tagsV : null);
                if (tags == null) continue;
                var updated = new List<object>();
                // Each tag goes through Convert.ToString. A tag that appears several times, or
                // that expands into socks-in and http-in more than once, is added only once.
                foreach (string t in tags.Select(x => Convert.ToString(x)))
                {
                    if (replaced.Contains(t))
                    {
                        foreach (string o in ours) if (!updated.Contains(o)) updated.Add(o);
                    }
                    else if (!updated.Contains(t)) updated.Add(t);
                }
                // AsObjectList returns a new list, so the updated tags must be written back onto
                // the rule.
                rule["inboundTag"] = updated.ToArray();
            }
        }
        static void EnsureDirectOutbound(JsonDict c)
        {
            object obV;
            var outbounds = new List<object>();
            List<object> src = AsObjectList(c.TryGetValue("outbounds", out obV) ? obV : null);
            if (src != null) outbounds.AddRange(src);
            // The "direct" tag is matched case-insensitively. The outbounds are written back as an
            // array even when nothing is appended.
            if (!outbounds.OfType<JsonDict>().Any(o => String.Equals(Convert.ToString(o.ContainsKey("tag") ? o["tag"] : null), "direct", StringComparison.OrdinalIgnoreCase)))
                outbounds.Add(new JsonDict { { "tag", "direct" }, { "protocol", "freedom" }, { "settings", new JsonDict() } });
            c["outbounds"] = outbounds.ToArray();
        }
        static List<object> AsObjectList(object value)
        {
            // A string is an IEnumerable of chars, so it is rejected here rather than split into
            // characters.
            if (value == null || value is string) return null;
            object[] arr = value as object[];
            // JavaScriptSerializer deserializes JSON arrays as object[], so this is the usual
            // case. The list is a new one, but its elements are the same dictionaries, so changes
            // to those dictionaries reach the config.
            if (arr != null) return new List<object>(arr);
            IEnumerable en = value as IEnumerable;
            if (en == null) return null;
            var items = new List<object>();
            foreach (object item in en) items.Add(item);
            return items;
        }
        static JsonDict DeepCopy(JsonDict src)
        {
            // The round trip through JSON text gives dictionaries and arrays that share nothing
            // with src. Nested objects come back as Dictionary<string, object>.
            return (JsonDict)Ser.DeserializeObject(Ser.Serialize(src));
        }
    }
}
