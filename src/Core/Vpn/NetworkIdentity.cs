using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TordaNia.Core.Vpn
{
    /// <summary>
    /// Текущая сеть по активному адаптеру (не тоннельному): её вид и признаки для памяти узлов,
    /// системный DNS и имя адаптера для привязки проверок мимо тоннеля.
    /// </summary>
    internal static class NetworkIdentity
    {
        /// <summary>"wifi:…", "eth:…", "cell:…" или "unknown", если активной сети нет.</summary>
        public static string Current()
        {
            NetworkInterface ni = Active();
            if (ni == null) return "unknown";
            string kind;
            switch (ni.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Wireless80211: kind = "wifi"; break;
                case NetworkInterfaceType.Wwanpp:
                case NetworkInterfaceType.Wwanpp2: kind = "cell"; break;
                default: kind = "eth"; break;
            }
            try
            {
                IPInterfaceProperties props = ni.GetIPProperties();
                // Сеть узнаём по шлюзу и DNS-суффиксу; без шлюза — по самому адаптеру.
                string gateway = Gateway(props) ?? ni.Id;
                string suffix = (props.DnsSuffix ?? "").Trim().ToLowerInvariant();
                return kind + ":" + (suffix.Length > 0 ? suffix + "@" : "") + gateway;
            }
            catch { return kind + ":" + ni.Id; }
        }

        public static string SystemDnsIpv4()
        {
            try
            {
                NetworkInterface ni = Active();
                if (ni == null) return null;
                var dns = ni.GetIPProperties().DnsAddresses
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return dns == null ? null : dns.ToString();
            }
            catch { return null; }
        }

        public static string PhysicalInterfaceName()
        {
            try
            {
                NetworkInterface ni = Active();
                return ni == null ? null : ni.Name;
            }
            catch { return null; }
        }

        /// <summary>Поднятый адаптер, не петля и не тоннель; с IPv4-шлюзом — в первую очередь.</summary>
        private static NetworkInterface Active()
        {
            try
            {
                var up = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && !IsTunnel(n))
                    .ToList();
                return up.FirstOrDefault(n => Gateway(n.GetIPProperties()) != null) ?? up.FirstOrDefault();
            }
            catch { return null; }
        }

        private static bool IsTunnel(NetworkInterface n)
        {
            if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback
                || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) return true;
            string name = (n.Name ?? "").ToLowerInvariant();
            string hay = name + " " + (n.Description ?? "").ToLowerInvariant();
            return name.StartsWith("tun") || name.StartsWith("tap") || name.StartsWith("utun") || name.StartsWith("wg")
                || hay.Contains(SingBoxProcess.InterfaceName) || hay.Contains("wintun")
                || hay.Contains("wireguard") || hay.Contains("tap-windows");
        }

        private static string Gateway(IPInterfaceProperties props)
        {
            try
            {
                var gw = props.GatewayAddresses
                    .Select(g => g.Address)
                    .FirstOrDefault(a => a != null && a.AddressFamily == AddressFamily.InterNetwork
                                         && !a.Equals(System.Net.IPAddress.Any));
                return gw == null ? null : gw.ToString();
            }
            catch { return null; }
        }
    }
}
