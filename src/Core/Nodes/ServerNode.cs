/*
 * Plain data holders: a node carries a key, a title, a config map and its group's key and title,
 * while a group owns its node list.
 */
using System.Collections.Generic;

namespace TordaNia.Core.Nodes
{
    internal sealed class ServerNode
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string GroupKey { get; set; }
        public string GroupTitle { get; set; }
        public Dictionary<string, object> Config { get; set; }
    }

    internal sealed class ServerGroup
    {
        public string Key { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Starts empty, never null.
        /// </summary>
        public List<ServerNode> Nodes { get; set; } = new List<ServerNode>();
    }
}
