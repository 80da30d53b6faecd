/*
 * Tests the JSON configs built by XrayConfigBuilder.BuildProxy, XrayConfigBuilder.BuildProbe and
 * SingBoxProcess.BuildTunConfig, and the cleaning done by TunRequest.Sanitized. Each config is
 * parsed back with JavaScriptSerializer and checked by tag, port, rule and DNS entry. Small
 * helpers cast the parsed values and flatten arrays into comma-joined strings, so one assertion
 * checks a whole ordered list, duplicates included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using TordaNia.Core.Vpn;
using Xunit;

namespace TordaNia.Tests
{
    /// <summary>The configs the VPN engine hands to Xray (proxy and probe) and to sing-box (TUN).</summary>
    public class CoreConfigTests
    {
        /// <summary>
        /// DeserializeObject yields Dictionary&lt;string, object&gt; for JSON objects, object[] for
        /// arrays and boxed ints for small integers, which is why ports compare against plain int
        /// literals.
        /// </summary>
        static readonly JavaScriptSerializer Ser = new JavaScriptSerializer();
        static Dictionary<string, object> Parse(string json) => (Dictionary<string, object>)Ser.DeserializeObject(json);
        static Dictionary<string, object> D(object o) => (Dictionary<string, object>)o;
        static object[] A(object o) => (object[])o;
        /// <summary>
        /// Items are joined in array order with nothing removed, so "http,tls" proves both the
        /// order and that duplicates are gone.
        /// </summary>
        static string List(object o) => string.Join(",", A(o).Select(Convert.ToString));
        /// <summary>
        /// Every element must have a "tag" key, or the indexer throws KeyNotFoundException and the
        /// test fails there.
        /// </summary>
        static string Tags(object o) => string.Join(",", A(o).Select(x => Convert.ToString(D(x)["tag"])));
        /// <summary>
        /// The extra text is inserted just before the closing brace, so callers begin it with a
        /// comma, as the streamSettings fragments below do.
        /// </summary>
        static string Vless(string tag, string extra = "") =>
            "{\"tag\":\"" + tag + "\",\"protocol\":\"vless\",\"settings\":{\"vnext\":[{\"address\":\"de.example\",\"port\":443}]}" + extra + "}";

        [Fact]
        public void XrayProxyConfig_LocalInboundsOnGivenPortsAndNodeRoutingKept()
        {
            // The node has its own mixed inbound on 10808, an api inbound, a rule that lists
            // mixed-in twice and a sniffing list that repeats http and includes quic.
            var node = Parse("{\"remarks\":\"🇩🇪 Германия 1\",\"inbounds\":["
                + "{\"tag\":\"mixed-in\",\"listen\":\"0.0.0.0\",\"port\":10808,\"protocol\":\"mixed\",\"sniffing\":{\"enabled\":false,\"destOverride\":[\"http\",\"quic\",\"tls\",\"http\"]}},"
                + "{\"tag\":\"api\",\"port\":10085,\"protocol\":\"dokodemo-door\"}],"
                + "\"outbounds\":[" + Vless("proxy") + ",{\"tag\":\"Direct\",\"protocol\":\"freedom\"}],"
                + "\"routing\":{\"domainStrategy\":\"AsIs\",\"rules\":[{\"type\":\"field\",\"inboundTag\":[\"mixed-in\",\"api\",\"mixed-in\"],\"outboundTag\":\"proxy\"},"
                + "{\"type\":\"field\",\"domain\":[\"geosite:private\"],\"outboundTag\":\"Direct\"}]}}");

            // 21901 is the socks port and 21902 the http port.
            var c = Parse(XrayConfigBuilder.BuildProxy(node, 21901, 21902));

            var inbounds = A(c["inbounds"]).Select(D).ToList();
            // Only the two local inbounds remain, in this order, and both are bound to 127.0.0.1.
            // The node's mixed-in and api inbounds are gone as inbounds.
            Assert.Equal("socks-in,http-in", Tags(c["inbounds"]));
            Assert.Equal(new object[] { "127.0.0.1", 21901, "socks" }, new[] { inbounds[0]["listen"], inbounds[0]["port"], inbounds[0]["protocol"] });
            Assert.Equal(new object[] { "127.0.0.1", 21902, "http" }, new[] { inbounds[1]["listen"], inbounds[1]["port"], inbounds[1]["protocol"] });
            var sniffing = D(inbounds[1]["sniffing"]);
            // The node's list http,quic,tls,http becomes http,tls. The bare node further down,
            // which has no inbounds, gets the same list.
            Assert.Equal(new object[] { true, true, "http,tls" }, new[] { sniffing["enabled"], sniffing["routeOnly"], List(sniffing["destOverride"]) });
            var routing = D(c["routing"]);
            // AsIs is replaced; the bare case shows that IPOnDemand is left as it was.
            Assert.Equal("IPIfNonMatch", routing["domainStrategy"]);
            // The rule's mixed-in entries become socks-in and http-in, and the repeat is removed.
            // "api" stays in the list even though its inbound was dropped.
            Assert.Equal("socks-in,http-in,api", List(D(A(routing["rules"])[0])["inboundTag"]));
            // An existing "Direct" outbound, capital letter included, counts as the direct
            // outbound, so no second one is added.
            Assert.Equal("proxy,Direct", Tags(c["outbounds"]));
            Assert.False(c.ContainsKey("remarks"));
            // The node's own config is left as it was (it is started again on reconnect).
            Assert.Equal("mixed-in", D(A(node["inbounds"])[0])["tag"]);
            Assert.True(node.ContainsKey("remarks"));

            // Without a direct outbound one is added; a strategy other than AsIs is kept.
            var bare = Parse(XrayConfigBuilder.BuildProxy(Parse("{\"outbounds\":[" + Vless("proxy")
                + "],\"routing\":{\"domainStrategy\":\"IPOnDemand\"}}"), 21901, 21902));
            // When no direct outbound exists, a freedom outbound tagged "direct" is appended after
            // the node's own outbounds.
            Assert.Equal("proxy,direct", Tags(bare["outbounds"]));
            Assert.Equal("freedom", D(A(bare["outbounds"])[1])["protocol"]);
            Assert.Equal("IPOnDemand", D(bare["routing"])["domainStrategy"]);
            Assert.Equal("http,tls", List(D(D(A(bare["inbounds"])[0])["sniffing"])["destOverride"]));
        }

        [Fact]
        public void XrayProbeConfig_OneInboundPerNodeRoutedToItsPrefixedProxy()
        {
            // Node 0 chains proxy through frag and has an untagged blackhole. Node 1 has only a
            // freedom outbound. Node 2 starts with an untagged trojan outbound.
            var nodes = new List<Dictionary<string, object>> {
                Parse("{\"outbounds\":[" + Vless("proxy", ",\"streamSettings\":{\"sockopt\":{\"dialerProxy\":\"frag\"}}")
                    + ",{\"tag\":\"frag\",\"protocol\":\"freedom\"},{\"protocol\":\"blackhole\"}]}"),
                Parse("{\"outbounds\":[{\"tag\":\"direct\",\"protocol\":\"freedom\"}]}"),
                Parse("{\"outbounds\":[{\"protocol\":\"trojan\",\"settings\":{\"servers\":[{\"address\":\"nl.example\",\"port\":443}]}},"
                    + "{\"tag\":\"direct\",\"protocol\":\"freedom\"}]}"),
            };

            // Ports are matched to nodes by index: 21911 for node 0, 21912 for node 1, 21913 for
            // node 2. eth0 is the interface that outbounds dialling out are bound to.
            var c = Parse(XrayConfigBuilder.BuildProbe(nodes, new[] { 21911, 21912, 21913 }, "eth0"));

            // Node 1 gets no inbound and its port 21912 goes unused. Inbound names keep the node
            // index, so node 2's inbound is in2, not in1.
            Assert.Equal("in0,in2", Tags(c["inbounds"]));
            Assert.Equal(new object[] { 21911, 21913 }, A(c["inbounds"]).Select(x => D(x)["port"]));
            // Each inbound routes to its node's first outbound. The untagged trojan outbound takes
            // the name n2-o0.
            Assert.Equal(new[] { "in0>n0-proxy", "in2>n2-o0" },
                A(D(c["routing"])["rules"]).Select(D).Select(r => List(r["inboundTag"]) + ">" + r["outboundTag"]));
            var outs = A(c["outbounds"]).Select(D).ToDictionary(o => (string)o["tag"]);
            // Tags get an "n<index>-" prefix, and untagged outbounds are named by position ("o2"
            // is node 0's third outbound). Node 1 contributes nothing, and one shared probe-block
            // blackhole comes last.
            Assert.Equal("n0-proxy,n0-frag,n0-o2,n2-o0,n2-direct,probe-block", Tags(c["outbounds"]));
            Func<string, Dictionary<string, object>> sockopt = tag =>
                outs[tag].ContainsKey("streamSettings") ? D(D(outs[tag]["streamSettings"])["sockopt"]) : new Dictionary<string, object>();
            // The dialerProxy reference is rewritten with the same prefix, so a chain stays inside
            // its own node.
            Assert.Equal("n0-frag", sockopt("n0-proxy")["dialerProxy"]);
            // n0-proxy dials through n0-frag, so only n0-frag and n2-o0, which dial out
            // themselves, get the interface. The blackhole n0-o2 gets none.
            Assert.False(sockopt("n0-proxy").ContainsKey("interface"));
            Assert.Equal("eth0", sockopt("n0-frag")["interface"]);
            Assert.Equal("eth0", sockopt("n2-o0")["interface"]);
            Assert.False(sockopt("n0-o2").ContainsKey("interface"));
            Assert.Equal("blackhole", outs["probe-block"]["protocol"]);

            // A blank dialerProxy names no outbound: it gets no prefix, and the outbound is bound.
            var blank = Parse(XrayConfigBuilder.BuildProbe(new List<Dictionary<string, object>> {
                Parse("{\"outbounds\":[" + Vless("proxy", ",\"streamSettings\":{\"sockopt\":{\"dialerProxy\":\" \"}}") + "]}") }, new[] { 21911 }, "eth0"));
            var blankSockopt = D(D(D(A(blank["outbounds"])[0])["streamSettings"])["sockopt"]);
            // A whitespace-only dialerProxy is copied unchanged, and the outbound is bound to eth0
            // as if it dialled out itself.
            Assert.Equal(" ", blankSockopt["dialerProxy"]);
            Assert.Equal("eth0", blankSockopt["interface"]);
        }

        [Fact]
        public void TunConfig_RoutesChosenAppsDnsAndBlackhole()
        {
            // The included list mixes two spellings of Telegram.exe with a name containing a
            // slash. The direct domains repeat one name with different letter case.
            var c = Parse(SingBoxProcess.BuildTunConfig(new TunRequest {
                SocksPort = 10808, Included = { "Telegram.exe", "bad/name.exe", "telegram.exe" }, Excluded = { "chrome.exe" },
                DirectDomains = { "Sub.Example.com", "sub.example.com" }, LocalDns = "192.168.1.1" }));

            var proxy = D(A(c["outbounds"])[0]);
            Assert.Equal(new object[] { "socks", "proxy", "127.0.0.1", 10808 }, new[] { proxy["type"], proxy["tag"], proxy["server"], proxy["server_port"] });
            var route = D(c["route"]);
            var rules = A(route["rules"]).Select(D).ToList();
            // In order the five rules are: sniff, DNS hijack, private IPs direct, the listed core
            // and app processes direct, and the app filter rule.
            Assert.Equal(5, rules.Count);
            Assert.Equal("sniff", rules[0]["action"]);
            Assert.Equal("hijack-dns", rules[1]["action"]);
            Assert.Equal(new object[] { true, "direct" }, new[] { rules[2]["ip_is_private"], rules[2]["outbound"] });
            Assert.Equal("xray.exe,sing-box.exe,TordaNia.exe>direct", List(rules[3]["process_name"]) + ">" + rules[3]["outbound"]);
            // Only the included apps go through the proxy, everything else direct; the excluded list is ignored.
            Assert.Equal("Telegram.exe>proxy", List(rules[4]["process_name"]) + ">" + rules[4]["outbound"]);
            Assert.Equal("direct", route["final"]);
            var dns = D(c["dns"]);
            var servers = A(dns["servers"]).Select(D).ToList();
            // Remote DNS goes through the proxy; local DNS goes direct.
            Assert.Equal("dns-remote>proxy,dns-local>direct", string.Join(",", servers.Select(s => s["tag"] + ">" + s["detour"])));
            Assert.Equal("udp://192.168.1.1", servers[1]["address"]);
            Assert.Equal("dns-remote", dns["final"]);
            var dnsRule = D(A(dns["rules"]).Single());
            // Direct domains are lower-cased, deduplicated and resolved with dns-local; other
            // names fall to dns-remote.
            Assert.Equal("sub.example.com>dns-local", List(dnsRule["domain_suffix"]) + ">" + dnsRule["server"]);
            var tun = D(A(c["inbounds"]).Single());
            Assert.Equal(new object[] { "tun", "tordania", true }, new[] { tun["type"], tun["interface_name"], tun["auto_route"] });

            // Excluded apps go direct, everything else through the proxy.
            var ex = Parse(SingBoxProcess.BuildTunConfig(new TunRequest { SocksPort = 10808, Excluded = { "chrome.exe" } }));
            // With only an exclude list, the last rule sends those processes direct, and the
            // route's final is proxy instead of direct.
            var exRule = D(A(D(ex["route"])["rules"]).Last());
            Assert.Equal("chrome.exe>direct", List(exRule["process_name"]) + ">" + exRule["outbound"]);
            Assert.Equal("proxy", D(ex["route"])["final"]);

            // A blackhole, or no usable proxy port, blocks through the "proxy" tag and resolves only locally.
            foreach (var r in new[] { new TunRequest { SocksPort = 10808, Blackhole = true, DirectDomains = { "a.example" } }, new TunRequest { SocksPort = 80 } })
            {
                // Port 80 is outside the range Sanitized keeps, so it counts as no proxy, the same
                // as Blackhole. Both cases replace the proxy outbound with a block outbound that
                // keeps the "proxy" tag, so existing rules still point at it. DNS then uses
                // dns-local alone, and even a.example gets no domain rule.
                var b = Parse(SingBoxProcess.BuildTunConfig(r));
                Assert.Equal("block>proxy", D(A(b["outbounds"])[0])["type"] + ">" + D(A(b["outbounds"])[0])["tag"]);
                Assert.Equal("dns-local", Tags(D(b["dns"])["servers"]));
                Assert.Equal("dns-local", D(b["dns"])["final"]);
                Assert.False(D(b["dns"]).ContainsKey("rules"));
                Assert.Equal("proxy", D(b["route"])["final"]);
            }
        }

        [Fact]
        public void TunRequestSanitized_DropsBadEntriesAndFallsBackToSafeDefaults()
        {
            // Each input includes some entries that Sanitized must reject and some it must keep.
            var r = new TunRequest {
                SocksPort = 1024, Blackhole = true,
                Included = { " Code.exe ", "App (x86).exe", "code.EXE", "notepad", "..\\evil.exe", "a/b.exe", "", null },
                Excluded = Enumerable.Range(0, 600).Select(i => "app" + i + ".exe").ToList(),
                DirectDomains = { "Example.COM", "example.com", " api.example.com ", "localhost", "-bad.example", "bad_domain.example", "пример.рф" },
                LocalDns = "dns.example",
            }.Sanitized();

            // The port range is 1025 to 65535; anything outside it becomes 0, as the table on the
            // next lines shows.
            Assert.Equal(0, r.SocksPort);
            Assert.True(r.Blackhole);
            // Names are trimmed and deduplicated ignoring case, keeping the first spelling. Names
            // without .exe, names with a path separator, empty strings and null are dropped;
            // spaces and parentheses inside a name are allowed.
            Assert.Equal(new[] { "Code.exe", "App (x86).exe" }, r.Included);
            // 600 entries are cut to the first 500.
            Assert.Equal(500, r.Excluded.Count);
            // Domains are trimmed, lower-cased and deduplicated. localhost, a leading hyphen, an
            // underscore and non-ASCII letters are all rejected.
            Assert.Equal(new[] { "example.com", "api.example.com" }, r.DirectDomains);
            // A host name is not accepted as LocalDns, so the default replaces it. A null value
            // gets the same default, as the last line shows.
            Assert.Equal("77.88.8.8", r.LocalDns);
            Assert.Equal(new[] { 0, 1025, 65535, 0 }, new[] { 1024, 1025, 65535, 65536 }.Select(p => new TunRequest { SocksPort = p }.Sanitized().SocksPort));
            Assert.Equal("192.168.1.1", new TunRequest { LocalDns = "192.168.1.1" }.Sanitized().LocalDns);
            // A null Included list does not make Sanitized throw.
            Assert.Equal("77.88.8.8", new TunRequest { Included = null, LocalDns = null }.Sanitized().LocalDns);
        }
    }
}
