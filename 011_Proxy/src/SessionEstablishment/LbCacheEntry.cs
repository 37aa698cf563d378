/*
 * Caches a queue of nodes, the time of the last repository call and a reachability flag. The
 * parameterless constructor creates an empty entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Proxy.SessionEstablishment
{
    internal class LbCacheEntry
    {
        public LbCacheEntry() :this(new Node[]{})
        {
        }

        public LbCacheEntry(IList<Node> nodes)
        {
            // An empty node list records DateTime.MinValue instead of the current UTC time.
            LastRepositoryCall = nodes.Any() ? DateTime.UtcNow : DateTime.MinValue;
            Nodes = new ConcurrentQueue<Node>(nodes);
            FirstNodeReachable = false;
        }

        public DateTime LastRepositoryCall { get; set; }
        public ConcurrentQueue<Node> Nodes { get; set; }
        public bool FirstNodeReachable { get; set; }
    }
}
