/*
 * Checks how ServerNodes turns a subscription body (a JSON array of xray configs, or one config
 * object) into nodes, groups those nodes by title, and classifies group titles. Config builds each
 * test config with a freedom outbound ahead of the proxy outbound, so the parser has to pass over
 * non-proxy outbounds to find the server. The expected keys and titles show the normalisation the
 * parser applies: trimming, lower-casing hosts, title fallbacks and number stripping for groups.
 */
using System.Linq;
using TordaNia.Core.Nodes;
using Xunit;

namespace TordaNia.Tests
{
    /// <summary>The subscription body turned into nodes and groups, as ConnectionManager and the
    /// Telegram sign-in window read it.</summary>
    public class ServerNodesTests
    {
        // One xray config of a subscription: a freedom outbound first, then the proxy one.
        static string Config(string remarks, string host, int port, string protocol = "vless")
        {
            // vless and vmess list their servers under vnext, other protocols (trojan here) under
            // servers, so both settings shapes get parsed.
            string list = protocol == "vless" || protocol == "vmess" ? "vnext" : "servers";
            // A null remarks leaves the key out entirely, which is how the trojan config below
            // exercises the title fallback. Values are concatenated without escaping, so remarks
            // and hosts must not contain quotes.
            return "{" + (remarks == null ? "" : "\"remarks\":\"" + remarks + "\",") + "\"outbounds\":["
                + "{\"tag\":\"direct\",\"protocol\":\"freedom\"},"
                + "{\"tag\":\"proxy\",\"protocol\":\"" + protocol + "\",\"settings\":{\"" + list
                + "\":[{\"address\":\"" + host + "\",\"port\":" + port + "}]}}]}";
        }

        [Fact]
        public void SubscriptionParsing_KeepsProxyConfigsWithHostPortKeys()
        {
            // Only freedom, blackhole and dns outbounds, so this config yields no node and the
            // expected lists skip it.
            string noProxy = "{\"remarks\":\"Только direct\",\"outbounds\":[{\"protocol\":\"freedom\"},{\"protocol\":\"blackhole\"},{\"protocol\":\"dns\"}]}";
            // The outbound tagged "proxy" wins over an earlier proxy-protocol one.
            string tagged = "{\"remarks\":\"Финляндия 1\",\"outbounds\":["
                + "{\"tag\":\"frag\",\"protocol\":\"vmess\",\"settings\":{\"vnext\":[{\"address\":\"a.example\",\"port\":1}]}},"
                + "{\"tag\":\"proxy\",\"protocol\":\"vless\",\"settings\":{\"vnext\":[{\"address\":\"b.example\",\"port\":2}]}}]}";
            // The padded remarks and mixed-case host check trimming and lower-casing: the first
            // key comes out as uk1.example.com:443 with the title trimmed.
            string body = "[" + Config(" 🇬🇧 Великобритания 1 ", "UK1.Example.COM", 443) + "," + noProxy + ","
                + Config(null, "tr.example", 8443, "trojan") + "," + tagged + "]";

            var nodes = ServerNodes.ParseSubscriptionNodes(body);

            // Keys read host:port|protocol|title. The trojan config without remarks falls back to
            // its host as title, and the tagged config gives b.example:2, not the earlier
            // a.example:1.
            Assert.Equal(new[] { "uk1.example.com:443|vless|🇬🇧 Великобритания 1", "tr.example:8443|trojan|tr.example",
                "b.example:2|vless|Финляндия 1" }, nodes.Select(n => n.Key));
            Assert.Equal(new[] { "🇬🇧 Великобритания 1", "tr.example", "Финляндия 1" }, nodes.Select(n => n.Title));
            // A single config object is one node; a body that is not JSON (an HTML error page) is none.
            Assert.Single(ServerNodes.ParseSubscriptionNodes(Config("Германия 1", "de.example", 443)));
            Assert.Empty(ServerNodes.ParseSubscriptionNodes("<html>502 Bad Gateway</html>"));
            // A bare JSON string and an empty body also give no nodes rather than throwing.
            Assert.Empty(ServerNodes.ParseSubscriptionNodes("\"text\""));
            Assert.Empty(ServerNodes.ParseSubscriptionNodes(""));
        }

        [Fact]
        public void SubscriptionGrouping_ServerNumbersShareOneGroupInFirstSeenOrder()
        {
            // The number suffixes vary (plain, #2, - 03, №3) and so does the case, yet each
            // country must end up in one group.
            string[] titles = { "🇬🇧 Великобритания 1", "🇩🇪 Германия #2", "🇬🇧 Великобритания 2", "🇩🇪 германия - 03",
                "🇳🇱 Нидерланды №3", "🇬🇧 Великобритания 3" };
            string body = "[" + string.Join(",", titles.Select((t, i) => Config(t, "h" + i + ".example", 443))) + "]";

            var groups = ServerNodes.GroupNodes(ServerNodes.ParseSubscriptionNodes(body));

            // A group title is the first-seen node's title with its number stripped, so the
            // Germany group keeps the capital letter of the #2 node even though a lower-case one
            // follows.
            Assert.Equal(new[] { "🇬🇧 Великобритания", "🇩🇪 Германия", "🇳🇱 Нидерланды" }, groups.Select(g => g.Title));
            // Group keys are the lower-cased titles, which is what lets the two Germany spellings
            // merge.
            Assert.Equal(new[] { "🇬🇧 великобритания", "🇩🇪 германия", "🇳🇱 нидерланды" }, groups.Select(g => g.Key));
            Assert.Equal(new[] { "🇬🇧 Великобритания 1", "🇬🇧 Великобритания 2", "🇬🇧 Великобритания 3" }, groups[0].Nodes.Select(n => n.Title));
            Assert.Equal(new[] { "🇩🇪 Германия #2", "🇩🇪 германия - 03" }, groups[1].Nodes.Select(n => n.Title));
            // Every node's GroupKey must equal the key of the group that holds it.
            Assert.All(groups.SelectMany(g => g.Nodes.Select(n => new { g, n })), x => Assert.Equal(x.g.Key, x.n.GroupKey));
        }

        [Fact]
        public void GroupKinds_RussiaAndYoutubeGroupsAndFriendlyTitles()
        {
            // Auto mode and the Telegram sign-in skip Russian groups; the YouTube switch hides its groups.
            Assert.True(ServerNodes.IsRussiaGroup("🇷🇺 Россия"));
            // The Russia check also matches a Latin-letter name that has no flag.
            Assert.True(ServerNodes.IsRussiaGroup("russia west"));
            Assert.False(ServerNodes.IsRussiaGroup("🇩🇪 Германия"));
            Assert.True(ServerNodes.IsYoutubeNoAdsGroup("🇫🇮 YouTube без рекламы"));
            Assert.False(ServerNodes.IsYoutubeNoAdsGroup("🇫🇮 Финляндия"));
            // FriendlyTitle drops bracketed tags, a trailing bar and doubled spaces. The next
            // assert shows that a title made only of a tag is kept as it is rather than emptied.
            Assert.Equal("🇩🇪 Германия 2", ServerNodes.FriendlyTitle("🇩🇪 [VLESS]  Германия 2 [reality] |"));
            Assert.Equal("[beta]", ServerNodes.FriendlyTitle("[beta]"));
        }
    }
}
