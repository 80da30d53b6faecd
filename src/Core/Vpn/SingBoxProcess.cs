using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace TordaNia.Core.Vpn
{
    // Settings for the TUN config. SocksPort is the running Xray instance's local port (0 = block all outbound traffic). Included/Excluded are
    // per-process lists. LocalDns is the DNS server queried directly, without the proxy.
    internal sealed class TunRequest
    {
        static readonly System.Text.RegularExpressions.Regex ProcessName = new System.Text.RegularExpressions.Regex(@"^[\w .()+\-\[\]]{1,120}\.exe$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        static readonly System.Text.RegularExpressions.Regex Domain = new System.Text.RegularExpressions.Regex(@"^(?=.{1,253}$)[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?(\.[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        static readonly System.Text.RegularExpressions.Regex Ipv4 = new System.Text.RegularExpressions.Regex(@"^(\d{1,3}\.){3}\d{1,3}$");
        public int SocksPort { get; set; }
        public bool Blackhole { get; set; }
        public List<string> Included { get; set; } = new List<string>();
        public List<string> Excluded { get; set; } = new List<string>();
        public List<string> DirectDomains { get; set; } = new List<string>();   // domains (and their subdomains) resolved through the local DNS server
        public string LocalDns { get; set; }
        /// <summary>
        /// Returns a new request. A port outside 1025–65535 becomes 0, which blocks all traffic. A
        /// LocalDns that is not IPv4-shaped falls back to the fixed default. Domains are lowercased
        /// and distinct.
        /// </summary>
        public TunRequest Sanitized() { return new TunRequest { SocksPort = SocksPort > 1024 && SocksPort < 65536 ? SocksPort : 0, Blackhole = Blackhole, Included = Clean(Included, ProcessName), Excluded = Clean(Excluded, ProcessName), DirectDomains = Clean(DirectDomains, Domain).Select(d => d.ToLowerInvariant()).Distinct().ToList(), LocalDns = LocalDns != null && Ipv4.IsMatch(LocalDns) ? LocalDns : "77.88.8.8" }; }
        /// <summary>
        /// Null lists become empty. Entries are trimmed, checked against the pattern, deduplicated
        /// without regard to case, and capped at 500.
        /// </summary>
        static List<string> Clean(IEnumerable<string> src, System.Text.RegularExpressions.Regex re) { return (src ?? Enumerable.Empty<string>()).Where(s => !String.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Where(s => re.IsMatch(s)).Distinct(StringComparer.OrdinalIgnoreCase).Take(500).ToList(); }
    }

    // Runs sing-box.exe as a TUN inbound that redirects traffic into the locally running Xray instance's SOCKS inbound,
    // so proxying also covers processes that ignore the system proxy.
    internal sealed class SingBoxProcess : CoreProcess
    {
        public SingBoxProcess() : base(ExePath, "sing-box") { }

        public static string ExePath
        {
            get
            {
                // A sing-box.exe next to the app wins over the one in assets. ExePath is read
                // again on each access, so it reflects the files present at that moment.
                string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sing-box.exe");
                if (File.Exists(root)) return root;
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "sing-box.exe");
            }
        }
        public static bool Available() { return File.Exists(ExePath); }

        // TUN adapter name
        public const string InterfaceName = "tordania";

        // builds the sing-box config from the sanitized request
        public static string BuildTunConfig(TunRequest request)
        {
            TunRequest r = request.Sanitized();
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var outbounds = new List<object>();
            // With no usable proxy, the "proxy" tag stays defined but blocks. Rules and the route
            // final that name "proxy" then drop traffic instead of failing to resolve.
            if (r.Blackhole || r.SocksPort == 0) { outbounds.Add(new Dictionary<string, object> { { "type", "block" }, { "tag", "proxy" } }); }
            else { outbounds.Add(new Dictionary<string, object> { { "type", "socks" }, { "tag", "proxy" }, { "server", "127.0.0.1" }, { "server_port", r.SocksPort }, { "version", "5" } }); }
            outbounds.Add(new Dictionary<string, object> { { "type", "direct" }, { "tag", "direct" } });   // for private addresses, the app's own processes and the local DNS server
            // the app's own processes go direct so they don't loop back into the tunnel
            var core = new List<string> { "xray.exe", "sing-box.exe", "TordaNia.exe" };
            // Order matters because sing-box applies the first matching rule. Sniffing and DNS
            // hijack must come before the process rules, and private and own-process traffic must
            // go direct before the include/exclude rules.
            var rules = new List<object> {
                new Dictionary<string, object> { { "action", "sniff" } },
                new Dictionary<string, object> { { "protocol", "dns" }, { "action", "hijack-dns" } },
                new Dictionary<string, object> { { "ip_is_private", true }, { "outbound", "direct" } },
                new Dictionary<string, object> { { "process_name", core.ToArray() }, { "outbound", "direct" } }
            };
            string finalOut = "proxy";
            // Included takes precedence, and Excluded is ignored whenever Included is non-empty.
            if (r.Included.Count > 0)
            {
                rules.Add(new Dictionary<string, object> { { "process_name", r.Included.ToArray() }, { "outbound", "proxy" } });
                finalOut = "direct";   // only the included processes use the proxy
            }
            else if (r.Excluded.Count > 0)
            {
                rules.Add(new Dictionary<string, object> { { "process_name", r.Excluded.ToArray() }, { "outbound", "direct" } });
                // finalOut stays "proxy": everything else still goes through the proxy
            }
            var servers = new List<object> {
                new Dictionary<string, object> { { "tag", "dns-local" }, { "address", "udp://" + r.LocalDns }, { "detour", "direct" } }
            };
            var dnsRules = new List<object>();
            string dnsFinal = "dns-local";
            // with a usable proxy, DNS goes through it; DirectDomains still resolve locally
            if (!r.Blackhole && r.SocksPort != 0)
            {
                // Inserted at index 0 so the proxied resolver comes first in the list. Without a
                // proxy, all names resolve through dns-local.
                servers.Insert(0, new Dictionary<string, object> { { "tag", "dns-remote" }, { "address", "tcp://1.1.1.1" }, { "detour", "proxy" } });
                dnsFinal = "dns-remote";
                if (r.DirectDomains.Count > 0) dnsRules.Add(new Dictionary<string, object> { { "domain_suffix", r.DirectDomains.ToArray() }, { "server", "dns-local" } });
            }
            // ipv4_only matches the IPv4-only TUN address below.
            var dns = new Dictionary<string, object> { { "servers", servers.ToArray() }, { "final", dnsFinal }, { "strategy", "ipv4_only" }, { "independent_cache", true } };
            if (dnsRules.Count > 0) dns["rules"] = dnsRules.ToArray();
            var config = new Dictionary<string, object> {
                { "log", new Dictionary<string, object> { { "level", "warn" } } },
                { "dns", dns },
                { "inbounds", new object[] { new Dictionary<string, object> {
                    { "type", "tun" }, { "tag", "tun-in" }, { "interface_name", InterfaceName }, { "address", new object[] { "172.19.0.1/30" } },
                    { "mtu", 1500 }, { "auto_route", true }, { "strict_route", true }, { "stack", "gvisor" }
                } } },
                { "outbounds", outbounds.ToArray() },
                { "route", new Dictionary<string, object> { { "auto_detect_interface", true }, { "rules", rules.ToArray() }, { "final", finalOut } } }
            };
            return js.Serialize(config);
        }
    }
}
