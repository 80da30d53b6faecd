using System.Collections.Generic;
using System.Threading.Tasks;
using TordaNia.Core.Nodes;

namespace TordaNia.Core.Vpn
{
    /// <summary>Как сейчас идёт трафик: никак, через TUN или через системный прокси.</summary>
    internal enum VpnMode { None, Tun, Proxy }

    internal enum TunnelState { Disconnected, Connecting, Connected, Disconnecting }

    internal delegate void StatusChangedHandler();

    /// <summary>Событие телеметрии (поля — см. ConnectionManager.Emit).</summary>
    internal delegate void TelemetrySink(Dictionary<string, object> evt);

    /// <summary>Тело подписки: JSON-массив конфигов xray.</summary>
    internal delegate Task<string> SubscriptionLoader();

    /// <summary>Есть ли у машины рабочая сеть.</summary>
    internal delegate Task<bool> InternetCheck();

    /// <summary>Загрузить ранжирование для текущей сети и передать его в cm.SetRanking.</summary>
    internal delegate Task RankingLoader(ConnectionManager cm);

    /// <summary>Движок тоннеля, которым управляет ConnectionManager.</summary>
    internal interface IVpnEngine
    {
        VpnMode Mode { get; }
        bool TransportActive { get; }
        bool ElevationDeclined { get; }

        void SetAppFilter(AppFilterOptions filter);
        void SetDirectDomains(IEnumerable<string> domains);

        Task StartAsync(string nodeConfigJson);
        Task StopAsync();
        Task StartBlackholeAsync();
        Task ReapplyTransportAsync();

        /// <summary>Задержка через тоннель в мс, или -1.</summary>
        Task<int> CheckAsync(string url, int timeoutMs);

        /// <summary>Индекс узла → задержка в мс; не ответившие узлы отсутствуют.</summary>
        Task<Dictionary<int, int>> ProbeAsync(IList<ServerNode> nodes, string url, int timeoutMs);

        void Shutdown();
    }
}
