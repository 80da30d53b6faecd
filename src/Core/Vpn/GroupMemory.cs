using System;
using System.Collections.Generic;

namespace TordaNia.Core.Vpn
{
    /// <summary>Память NodeMemory об одной группе в одной сети: закреплённый узел и статистика узлов.</summary>
    internal sealed class GroupMemory
    {
        public string Pinned { get; set; }
        public Dictionary<string, NodeStats> Nodes { get; } = new Dictionary<string, NodeStats>(StringComparer.Ordinal);
    }

    /// <summary>Время (мс Unix) последнего успеха и провала, серия провалов подряд, последняя задержка.</summary>
    internal sealed class NodeStats
    {
        public long OkAt { get; set; }
        public long FailAt { get; set; }
        public int FailStreak { get; set; }
        public int DelayMs { get; set; }
    }
}
