/*
 * Pairs an endpoint URI with the optional repository node it came from, and reads Host from the
 * URI.
 */
using System;
using Proxy.Domain.Model;

namespace Proxy.SessionEstablishment
{
    public class Node
    {
        public Node(Uri uri, LoadBalancingNode loadBalancingNode = null)
        {
            Uri = uri;
            LoadBalancingNode = loadBalancingNode;
        }

        public Uri Uri { get; }
        public LoadBalancingNode LoadBalancingNode { get; }
        public string Host => Uri.Host;
    }
}
