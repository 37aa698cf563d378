/*
 * Chooses printing service nodes. It asks the repository client for nodes with printing enabled
 * and sorts them by host name. The sorted list is then rotated by a static counter so successive
 * calls start at different nodes, and https URIs on port 4899 are built for each node. Keys come
 * from the first comma-separated part of the requestId query value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Proxy.Core;
using Proxy.Core.Connection;
using Proxy.Domain.Model;
using Proxy.Monitoring;
using Proxy.Util;
using AuditLog = Garvovex.Sense.Logging.AuditLog;

namespace Proxy.SessionEstablishment
{
    public sealed class PrintingLoadBalancingHandler : LoadBalancingHandler, IPrintingLoadBalancingHandler
    {
        private const string DEFAULT_REQUEST_KEY = "";
        private readonly ILoadBalancingHandlerDependencies _dependencies;
        /// <summary>
        /// The counter is static, so all instances share one rotation. Each constructor call resets
        /// it to zero.
        /// </summary>
        private static int _lbPointer;

        public PrintingLoadBalancingHandler(ILoadBalancingHandlerDependencies dependencies) : base(dependencies, ProxyPerformanceCounter.PrintingLoadBalancingDecisions)
        {
            _dependencies = dependencies;
            _lbPointer = 0;
        }

        protected override LoadBalancingKey RetrieveKey(IConnectionData connectionData)
        {
            // A missing requestId becomes the empty string, which matches the default key. For
            // example, "a,b" yields key "a".
            return GetKey((connectionData.Request.QueryString.Get("requestId") ?? "").Split(',')[0]);
        }

        protected override LoadBalancingKey DefaultRequestKey => GetKey(DEFAULT_REQUEST_KEY);

        protected override string GetServiceName()
        {
            return "Printing service";
        }

        protected override void GetPossibleNodes(IConnectionData connectionData, Action<IList<Node>> onComplete, Action<Exception> onError)
        {
            _dependencies.Environment.LocalQrsRestClient.GetNodesWithEnabledPrintingServices(new AsyncHandler<ServerNodeConfiguration[]>(connectionData, printEnabledNodes =>
            {
                // Every node gets an https URI on fixed port 4899. It also carries a repository
                // node built from its ID and host name.
                var nodes = GetHostsInLbOrder(printEnabledNodes).Select(serverNode => new Node(new UriBuilder(Uri.UriSchemeHttps, serverNode.HostName, 4899).Uri, new LoadBalancingNode { NodeId = serverNode.ID, HostName = serverNode.HostName })).ToList();
                AuditLog.Debug(() => $"User {connectionData.Session.BaseUser} had nodes ordered in the following priority: " + string.Join(",", nodes.Select(node => node.Uri)));
                onComplete(nodes);
            }, onError));
        }

        private static IEnumerable<ServerNodeConfiguration> GetHostsInLbOrder(IEnumerable<ServerNodeConfiguration> printEnabledNodes)
        {
            var ordered = printEnabledNodes.OrderBy(node => node.HostName).ToArray();
            // Interlocked.Increment returns the new value, so subtracting one gives the value
            // before this call. The first call therefore rotates by zero.
            var oldLbPointer = Interlocked.Increment(ref _lbPointer) - 1;
            var nodeCount = ordered.Length;
            // An empty list is returned as is, which also avoids a modulo by zero below.
            if (nodeCount == 0)
            {
                return ordered;
            }
            // The double modulo keeps the offset in 0 to n-1 even if the counter wraps negative.
            // For example, with 3 nodes A, B, C and pointer 4, the offset is 1 and the order
            // becomes B, C, A.
            var rotationOffset = ((oldLbPointer % nodeCount) + nodeCount) % nodeCount;
            var newArrangement = new ServerNodeConfiguration[nodeCount];
            for (var oldNodePosition = 0; oldNodePosition < nodeCount; oldNodePosition++)
            {
                newArrangement[oldNodePosition] = ordered[(oldNodePosition + rotationOffset) % nodeCount];
            }
            return newArrangement;
        }

        private static LoadBalancingKey GetKey(string requestId)
        {
            return new LoadBalancingKey(requestId, "requestId");
        }
    }
}
