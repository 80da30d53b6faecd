using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using JsonDict = System.Collections.Generic.Dictionary<string, object>;
using System.Web.Script.Serialization;
using System.Security.Principal;
using TordaNia.Core.Nodes;

namespace TordaNia.Core.Vpn
{
    // Per-process traffic filters for the optional TUN tunnel.
    internal sealed class AppFilterOptions
    {
        public static readonly AppFilterOptions Empty = new AppFilterOptions();   // empty lists = nothing selected
        public List<string> ExcludedProcessNames { get; set; } = new List<string>();   // every process EXCEPT these goes through the proxy
        public List<string> IncludedProcessNames { get; set; } = new List<string>();   // ONLY these processes go through the proxy
        /// <summary>
        /// Null lists count as empty.
        /// </summary>
        public bool HasFilters { get { return (ExcludedProcessNames != null && ExcludedProcessNames.Count > 0) || (IncludedProcessNames != null && IncludedProcessNames.Count > 0); } }

        // normalizes a selection into canonical ".exe" process-name lists
        public AppFilterOptions Normalize() { return new AppFilterOptions { ExcludedProcessNames = NormalizeList(ExcludedProcessNames), IncludedProcessNames = NormalizeList(IncludedProcessNames) }; }
        static List<string> NormalizeList(IEnumerable<string> src) { return src == null ? new List<string>() : src.Where(s => !String.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Select(s => s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s : s + ".exe").Distinct(StringComparer.OrdinalIgnoreCase).ToList(); }
    }
}
