/*
 * Measures upload and download speed by summing the byte counters of running non-loopback
 * interfaces and dividing the change since the last sample by the elapsed time. In tunnel mode,
 * with a tunnel interface up, only tunnel interfaces are counted; otherwise only non-tunnel ones
 * are. The first sample after creation or Reset just stores a baseline.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace TordaNia.UI
{
    /// <summary>Samples byte counters of active adapters and derives up/down speed.</summary>
    internal sealed class TrafficMeter
    {
        /// <summary>
        /// -1 means no baseline has been stored yet.
        /// </summary>
        private long _lastRx = -1;
        private long _lastTx = -1;
        private DateTime _lastAt;

        public long UpBps { get; private set; }
        public long DownBps { get; private set; }

        public void Reset()
        {
            _lastRx = _lastTx = -1;
            UpBps = DownBps = 0;
        }

        public void Sample(bool tun)
        {
            long rx = 0;
            long tx = 0;
            try
            {
                var up = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .ToList();
                var tunnels = up.Where(n => IsTunnel(n)).ToList();
                // Falls back to non-tunnel interfaces when tunnel mode finds no tunnel interface
                // up.
                var source = tun && tunnels.Count > 0 ? tunnels : up.Where(n => !IsTunnel(n)).ToList();
                foreach (var nic in source)
                {
                    var stats = nic.GetIPStatistics();
                    rx += stats.BytesReceived;
                    tx += stats.BytesSent;
                }
            }
            catch
            {
                // On failure the previous baseline and speeds are kept.
                return;
            }

            var now = DateTime.UtcNow;
            if (_lastRx >= 0)
            {
                // Elapsed time has a floor of 0.2 s. For example, 1,000,000 bytes over 0.5 s gives
                // 2,000,000 B/s. A negative change, such as after the counted interfaces change,
                // is clamped to 0.
                var secs = Math.Max(0.2, (now - _lastAt).TotalSeconds);
                DownBps = Math.Max(0, (long)((rx - _lastRx) / secs));
                UpBps = Math.Max(0, (long)((tx - _lastTx) / secs));
            }
            _lastRx = rx;
            _lastTx = tx;
            _lastAt = now;
        }

        private static bool IsTunnel(NetworkInterface n)
        {
            var text = (n.Name + " " + n.Description).ToLowerInvariant();
            // Matches by name or description text, or by the Tunnel interface type.
            return text.Contains("tordania") || text.Contains("wintun") || text.Contains("sing-box")
                || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel;
        }
    }
}
