/*
 * Chooses the upstream target for a proxied request: either a fixed service URI picked by route
 * type, or an engine-style node taken from a per-user, per-key cache of candidate nodes.
 * RepositoryChoice sends fixed services to SetServiceTargetStream and engine routes to a cache
 * lookup. NodeChoice serves from the cache, honours a header naming a server node, and otherwise
 * refreshes candidates through the subclass's GetPossibleNodes once the 30-second interval has
 * passed. SetDataNodeChoice applies the route's port and opens the stream; on failure it drops the
 * head node through RemoveNodeChoice and may retry NodeChoice. RemoveNode, ClearLoadBalancingCache
 * and PurgeLoadBalancingCache prune the shared cache, and a performance counter follows how many
 * users are cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Proxy.Core;
using Proxy.Core.Connection;
using Proxy.Domain.Model;
using Proxy.Monitoring;
using Proxy.Util;
using Proxy.Exceptions;
using ModuleBase;
using Proxy.Localization;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.Logging;
using Garvovex.Sense.ExtendedFramework.Extensions;
using System.Linq;

namespace Proxy.SessionEstablishment
{
    public abstract class LoadBalancingHandler : ILoadBalancingHandler
    {
        /// <summary>
        /// Request header whose value, parsed as a Guid, pins the choice to a cached node with that
        /// NodeId, bypassing the queue head.
        /// </summary>
        private const string ServerNodeIdHeader = "X-Garvovex-ServerNodeId";

        private readonly ILoadBalancingHandlerDependencies _dependencies;
        private readonly ProxyPerformanceCounter _performanceCounterType;
        /// <summary>
        /// NodeChoice only calls GetPossibleNodes again when the cache entry's LastRepositoryCall
        /// is older than this; otherwise it reuses what is cached.
        /// </summary>
        protected static readonly TimeSpan _repositoryCallInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// User, then LoadBalancingKey, then an entry whose Nodes queue holds the candidates. The
        /// peeked head is the current choice, and dequeuing moves on to the next candidate.
        /// </summary>
        private readonly ConcurrentDictionary<BaseUser, ConcurrentDictionary<LoadBalancingKey, LbCacheEntry>> _loadBalancingCache = new ConcurrentDictionary<BaseUser, ConcurrentDictionary<LoadBalancingKey, LbCacheEntry>>();

        protected LoadBalancingHandler(ILoadBalancingHandlerDependencies dependencies, ProxyPerformanceCounter performanceCounterType)
        {
            _dependencies = dependencies ?? throw new ArgumentNullException("dependencies");
            _performanceCounterType = performanceCounterType;
        }

        /// <summary>
        /// Subclass hook that selects the cache key for a connection. Every cache read, write and
        /// removal for the request goes through this key.
        /// </summary>
        protected abstract LoadBalancingKey RetrieveKey(IConnectionData connectionData);
        /// <summary>
        /// Key read by GetDefaultNodeFromCache for direct-connect streams, which look up this key
        /// instead of the request's own key.
        /// </summary>
        protected abstract LoadBalancingKey DefaultRequestKey { get; }
        protected abstract string GetServiceName();
        /// <summary>
        /// Must eventually call exactly one of the callbacks. The list given to onComplete replaces
        /// the cached entry in ChooseNodesFromList.
        /// </summary>
        protected abstract void GetPossibleNodes(IConnectionData connectionData, Action<IList<Node>> onComplete, Action<Exception> onError);

        /// <summary>
        /// Picks the target by route type and reports the outcome only through the callbacks;
        /// nothing is returned or thrown for an unknown route type.
        /// </summary>
        public void RepositoryChoice(IConnectionData connectionData, Action<IConnectionData> onComplete, Action<Exception> onError)
        {
            var proxySettings = _dependencies.ProxyConfiguration.ProxySettings;
            switch (connectionData.Request.RouteType)
            {
                case ProxyRouteType.CentralRepository:
                    SetServiceTargetStream(connectionData, proxySettings.CentralRepositoryUri, onComplete, onError);
                    break;
                case ProxyRouteType.ChartSharingServiceRepository:
                    SetServiceTargetStream(connectionData, proxySettings.ChartSharingServiceUri, onComplete, onError);
                    break;
                case ProxyRouteType.BrokerService:
                    SetServiceTargetStream(connectionData, proxySettings.BrokerServiceUri, onComplete, onError);
                    break;
                case ProxyRouteType.QrsServerNodeRepository:
                    // Built from the locally configured host name on a fixed port, without the
                    // UriFormatException guard that the DataServicesRepository case has.
                    SetServiceTargetStream(connectionData, new UriBuilder(Uri.UriSchemeHttps, proxySettings.ProxyService.ServerNodeConfiguration.HostName, 4747).Uri, onComplete, onError);
                    break;
                case ProxyRouteType.DataServicesRepository:
                    // A host name that UriBuilder cannot form into a Uri is reported through
                    // onError with the host name in the message, instead of escaping the callback
                    // chain.
                    try
                    {
                        var uriBuilder = new UriBuilder(Uri.UriSchemeHttps, proxySettings.ProxyService.ServerNodeConfiguration.HostName, 4242);
                        var uri = uriBuilder.Uri;
                        SetServiceTargetStream(connectionData, uri, onComplete, onError);
                    }
                    catch (UriFormatException e)
                    {
                        onError.Invoke(new LoadBalancingHandlerException(() => string.Format(CultureInfo.InvariantCulture, Localization.QPS.proxy_sessionestablishment_bad_repository_uri_format, proxySettings.ProxyService.ServerNodeConfiguration.HostName), e));
                    }
                    break;
                case ProxyRouteType.EngineSpecificRepository:
                    ExtractRepositoryFromRequest(connectionData, onComplete, onError);
                    break;
                case ProxyRouteType.Engine:
                    LookupEngineLoadBalancing(connectionData, onComplete, onError);
                    break;
                default:
                    // Any route type not listed here, including the data-node route types handled
                    // by SetDataNodeChoice, ends as a 500 error.
                    onError.Invoke(new LoadBalancingHandlerException(() => string.Format(CultureInfo.InvariantCulture, Localization.QPS.proxy_sessionestablishment_bad_repository_target_type, connectionData.Request.RouteType), 500, null));
                    break;
            }
        }
        /// <summary>
        /// Order of preference: a node named by the header and present in the cache, then the
        /// cached queue head, then a fresh node list if the interval has passed, and finally
        /// ChooseNodeFromCache. SetDataNodeChoice also re-enters here on a retry.
        /// </summary>
        public void NodeChoice(IConnectionData connectionData, Action<IConnectionData> onComplete, Action<Exception> onError)
        {
            // The cache is keyed by Session.BaseUser, so without a session there is no cache to
            // consult and the request fails with 500.
            if (connectionData.Session == null)
            {
                onError.Invoke(new LoadBalancingHandlerException(() => Localization.QPS.proxy_sessionestablishment_unknown_user, 500));
                return;
            }

            // Creates an empty entry (and the user's dictionary) if absent, so the later steps
            // always have an entry to read.
            var cacheEntry = GetOrAddCacheEntry(connectionData);

            if (HasHeaderDefinedTargetNode(connectionData))
            {
                Node nodeInHeader;

                // A header that is present but unparsable or unknown does not fall back to the
                // queue head; control drops to the interval check below.
                if (TryGetHeaderDefinedTargetNode(connectionData, cacheEntry, out nodeInHeader))
                {
                    SetDataNodeChoice(
                        connectionData,
                        nodeInHeader,
                        false,
                        cd =>
                            {
                                AuditLog.DebugFormat(
                                    new AuditLogData(cd, null, null, null),
                                    Format.AsInvariant($"{GetServiceName()} chosen from load balancing cache: {cd.TargetStreamUri}, app: {cd.AppName()}. (Set by {ServerNodeIdHeader}={nodeInHeader.LoadBalancingNode.NodeId})"));

                                onComplete.Invoke(cd);
                            },
                        onError);

                    return;
                }
            }
            else if (cacheEntry.Nodes.TryPeek(out var peekNode) && peekNode != null)
            {
                SetDataNodeChoice(
                    connectionData, 
                    peekNode, 
                    true, 
                    cd =>
                        {
                            AuditLog.DebugFormat(
                                new AuditLogData(cd, null, null, null),
                                Format.AsInvariant($"{GetServiceName()} chosen from load balancing cache: {cd.TargetStreamUri}, app: {cd.AppName()}"));

                            onComplete.Invoke(cd);
                        },
                    onError);

                return;
            }

            // Example: a LastRepositoryCall 45 s ago is earlier than now minus 30 s, so the nodes
            // are fetched again; at 10 s ago the cache is reused, even if it is empty.
            if (cacheEntry.LastRepositoryCall < DateTime.UtcNow.Subtract(_repositoryCallInterval))
            {
                GetPossibleNodes(connectionData,
                        nodes =>
                        {
                            ChooseNodesFromList(connectionData, nodes, onComplete, onError);
                        },
                        onError);
            }
            else
            {
                ChooseNodeFromCache(connectionData, onComplete, onError);
            }
        }

        /// <summary>
        /// Only parses the header and searches the cached nodes; it never fetches nodes, so a node
        /// missing from the cache yields false.
        /// </summary>
        private bool TryGetHeaderDefinedTargetNode(IConnectionData connectionData, LbCacheEntry cacheEntry, out Node targetNode)
        {
            targetNode = null;

            if (Guid.TryParse(
                connectionData.Request.Headers[ServerNodeIdHeader],
                out var serverNodeId))
            {
                // Matches on NodeId and takes the first match found in a ToList snapshot of the
                // queue, which leaves the queue itself unchanged.
                targetNode = cacheEntry.Nodes.ToList().FirstOrDefault(node => node.LoadBalancingNode.NodeId == serverNodeId);
                return targetNode != null;
            }

            return false;
        }

        private bool HasHeaderDefinedTargetNode(IConnectionData connectionData)
        {
            return connectionData.Request.Headers.ContainsKey(ServerNodeIdHeader);
        }

        /// <summary>
        /// Uses the host of the stream currently set on the connection; the removal only happens if
        /// that host is the head of the cached queue.
        /// </summary>
        public void RemoveNodeChoice(IConnectionData connectionData, bool forceRemove = false)
        {
            RemoveNodeChoice(connectionData, connectionData.TargetStreamUri, forceRemove);
        }

        /// <summary>
        /// Rebuilds every queue of every user that contains the host, keeping the other nodes in
        /// their order. Hosts are compared by exact string equality with the configured HostName.
        /// </summary>
        public void RemoveNode(ServerNodeConfiguration removeNode)
        {
            foreach (var cacheEntry in _loadBalancingCache)
            {
                foreach (var loadBalancingEntry in cacheEntry.Value)
                {
                    if (loadBalancingEntry.Value.Nodes.Any(node => node.Host.Equals(removeNode.HostName)))
                    {
                        loadBalancingEntry.Value.Nodes =
                            new ConcurrentQueue<Node>(loadBalancingEntry.Value.Nodes.Where(node => !node.Host.Equals(removeNode.HostName)));
                    }
                }
            }
        }

        public void ClearLoadBalancingCache(BaseUser user)
        {
            if (user == null)
            {
                return;
            }
            // The counter is decremented only when an entry was actually removed, which keeps it
            // matched with the increment in GetOrAddNodes.
            if (_loadBalancingCache.TryRemove(user, out _))
            {
                _dependencies.PerformanceInfo.DecrementCounter(_performanceCounterType);
                LogInfo(user, "Cleared load balancing cache");
            }
            else
            {
                LogDebug(user, "Not found in load balancing cache");
            }
        }

        public void PurgeLoadBalancingCache()
        {
            // ConcurrentDictionary.Keys returns a snapshot, so removing users inside the loop does
            // not disturb the iteration.
            foreach (var user in _loadBalancingCache.Keys)
            {               
                ClearLoadBalancingCache(user);
            }
            SystemLog.Info("Load balancing cache purged");
        }

        /// <summary>
        /// Shared ending for fixed-service routes: the debug log and onComplete run only from
        /// SetTargetStream's success callback, and failures go straight to onError.
        /// </summary>
        private void SetServiceTargetStream(IConnectionData connectionData, Uri qrsUri, Action<IConnectionData> onComplete, Action<Exception> onError)
        {
            connectionData.SetTargetStream(
                qrsUri,
                () =>
                {
                    AuditLog.DebugFormat(
                        new AuditLogData(connectionData, null, null, null),
                        "{0} chosen as target: {1}",
                        connectionData.Request.RouteType,
                        connectionData.TargetStreamUri);

                    onComplete.Invoke(connectionData);
                },
                onError);
        }

        private void ExtractRepositoryFromRequest(IConnectionData connectionData, Action<IConnectionData> onComplete, Action<Exception> onError)
        {
            // The handler is created first but only used if the serverNodeId query value parses.
            // The host of the returned configuration gets the same fixed port as the data services
            // route.
            var asyncHandler = new AsyncHandler<ServerNodeConfiguration>(connectionData,
                snc =>
                {
                    var uri = new UriBuilder(Uri.UriSchemeHttps, snc.HostName, 4242).Uri;
                    SetServiceTargetStream(connectionData, uri, onComplete, onError);
                },
                exception =>
                {
                    // A WebException whose inner exception is a SocketException means the
                    // repository itself could not be reached. Any other WebException is reported
                    // as a 400, the same message used for a missing serverNodeId.
                    if (exception is WebException)
                    {
                        if (exception.InnerException is SocketException)
                        {
                            onError.Invoke(new LoadBalancingHandlerException(() => Localization.QPS.proxy_sessionestablishment_failed_getting_servernode_from_repository,
                                                                    exception));
                        }
                        else
                        {
                            onError.Invoke(new LoadBalancingHandlerException(() => Localization.QPS.proxy_sessionestablishment_missing_server_node_id_in_request,
                                                                    400, exception));
                        }
                    }
                    else
                    {
                        onError.Invoke(exception);
                    }
                });

            // A missing or non-Guid serverNodeId stops the request here with 400, before any
            // repository call is made.
            if (!Guid.TryParse(connectionData.Request.QueryString["serverNodeId"], out var serverNodeId))
            {
                onError.Invoke(new LoadBalancingHandlerException(() => Localization.QPS.proxy_sessionestablishment_missing_server_node_id_in_request, 400));
                return;
            }

            _dependencies.Environment.LocalQrsRestClient.GetServerNodeConfiguration(asyncHandler, serverNodeId);
        }

        /// <summary>
        /// Only resolves a host from the cache; it never stores or removes nodes, and an empty
        /// cache still yields a target.
        /// </summary>
        private void LookupEngineLoadBalancing(IConnectionData connectionData, Action<IConnectionData> onComplete, Action<Exception> onError)
        {
            // Direct-connect streams read the entry for DefaultRequestKey without creating it.
            // Other subpaths use the request's own key, creating an empty entry when needed.
            var templateNode = connectionData.Request.ProxySubpath == ProxySubpath.DirectConnectStream
                        ? GetDefaultNodeFromCache(connectionData)
                        : GetNodeFromCache(connectionData);

            // With no cached node, or a node without a Uri, the locally configured server node
            // host is used.
            var host = templateNode?.Uri?.DnsSafeHost ??
                            _dependencies.ProxyConfiguration.ProxySettings.ProxyService.ServerNodeConfiguration.HostName;
            var scheme = connectionData.Request.IsWebSocket ? "wss" : Uri.UriSchemeHttps;
            // WebSocket requests get the wss scheme and a different fixed port from plain HTTPS
            // requests.
            var port = connectionData.Request.IsWebSocket ? 4239 : 4242;

            var uri = new UriBuilder(scheme, host, port).Uri;

            // Set before the stream is opened, so TargetNode is assigned even when the lookup
            // found nothing (null).
            connectionData.TargetNode = templateNode;
            SetServiceTargetStream(connectionData, uri, onComplete, onError);
        }

        private LbCacheEntry GetOrAddCacheEntry(IConnectionData connectionData)
        {
            var key = RetrieveKey(connectionData);
            var nodes = GetOrAddNodes(connectionData.Session.BaseUser);
            var cacheEntry = nodes.GetOrAdd(key, k => new LbCacheEntry());
            return cacheEntry;
        }

        /// <summary>
        /// Replaces any existing entry for the key with the given one, dropping its queue and
        /// FirstNodeReachable flag. When no entry is passed, a new empty entry is used.
        /// </summary>
        private LbCacheEntry AddOrUpdateCacheEntry(IConnectionData connectionData, LbCacheEntry entry = null)
        {
            var key = RetrieveKey(connectionData);
            var nodes = GetOrAddNodes(connectionData.Session.BaseUser);
            var cachedEntry = nodes.AddOrUpdate(key, k => entry ?? new LbCacheEntry(), (k, oldEntry) => entry ?? new LbCacheEntry());
            return cachedEntry;
        }

        private Node GetNodeFromCache(IConnectionData connectionData)
        {
            return GetOrAddCacheEntry(connectionData).Nodes.TryPeek(out var node) ? node : null;
        }

        /// <summary>
        /// Read-only lookup: unlike GetNodeFromCache it creates no user dictionary or entry, and it
        /// returns null when either level is missing.
        /// </summary>
        protected Node GetDefaultNodeFromCache(IConnectionData connectionData)
        {
            if (!_loadBalancingCache.TryGetValue(connectionData.Session.BaseUser, out var nodes) ||
                !nodes.TryGetValue(DefaultRequestKey, out var lbCache))
            {
                return null;
            }
            return lbCache.Nodes.TryPeek(out var node) ? node : null;
        }

        private ConcurrentDictionary<LoadBalancingKey, LbCacheEntry> GetOrAddNodes(BaseUser user)
        {
            // The counter rises only when a user's dictionary is created. Paired with the
            // decrement in ClearLoadBalancingCache, it follows the number of cached users.
            return _loadBalancingCache.GetOrAdd(user, usr =>
            {
                _dependencies.PerformanceInfo.IncrementCounter(_performanceCounterType);
                return new ConcurrentDictionary<LoadBalancingKey, LbCacheEntry>();
            });
        }

        /// <summary>
        /// The fetched list fully replaces the entry rather than merging with it, so nodes removed
        /// earlier can come back after a refresh.
        /// </summary>
        private void StoreNodesInCache(IConnectionData connectionData, IList<Node> sortedNodes)
        {
            var lbCache = AddOrUpdateCacheEntry(connectionData, new LbCacheEntry(sortedNodes));
            AuditLog.InfoFormat(new AuditLogData(connectionData, null, null, null), "Cached {0} prioritised {1}(s), {2}", lbCache.Nodes.Count, GetServiceName(), RetrieveKey(connectionData));
        }

        private void SetNodeReachable(IConnectionData connectionData)
        {
            // Marks the head as having succeeded once, so that the next non-forced failure only
            // clears this flag and does not dequeue the node.
            GetOrAddCacheEntry(connectionData).FirstNodeReachable = true;
        }

        /// <summary>
        /// Hosts are compared without the port, because SetDataNodeChoice may have changed the port
        /// of the node it connected to.
        /// </summary>
        private void RemoveNodeChoice(IConnectionData connectionData, Uri removedNode, bool forceRemove = false)
        {
            if (connectionData.Session == null || removedNode == null)
            {
                return;
            }

            var key = RetrieveKey(connectionData);
            var user = connectionData.Session.BaseUser;
            if (!_loadBalancingCache.TryGetValue(user, out var nodes))
            {
                return;
            }
            if (!nodes.TryGetValue(key, out var lbCache))
            {
                AuditLog.DebugFormat(
                    "In LoadBalancingHandler.RemoveNodeChoice: {0} wasn't found in load balancing cache for user {1}", key, user);
                return;
            }
            if (lbCache.Nodes.TryPeek(out var firstNode)
                    && firstNode.Host.Equals(removedNode.Host))
            {
                // Two-strike rule. Example: queue [A, B] with A flagged reachable; A fails, so the
                // flag is cleared and A stays. A fails again, so A is dequeued and the log names B
                // as next. With forceRemove set, A goes on the first failure.
                if (lbCache.FirstNodeReachable && !forceRemove)
                {
                    lbCache.FirstNodeReachable = false;
                    return;
                }
                if (lbCache.Nodes.TryDequeue(out var removed))
                {
                    // The result of the peek is ignored; peeked stays null when the queue is now
                    // empty, which logs "none".
                    lbCache.Nodes.TryPeek(out var peeked);
                    AuditLog.InfoFormat(new AuditLogData(connectionData, null, null, null), "{0} unreachable: {1}, {2}. Next {0}: {3}", GetServiceName(), removed, key, peeked?.Uri == null ? "none" : peeked.Uri.ToString());
                }
            }
        }

        private void ChooseNodesFromList(IConnectionData connectionData, IList<Node> sortedNodes, Action<IConnectionData> onComplete, Action<Exception> onError)
        {
            StoreNodesInCache(connectionData, sortedNodes);
            ChooseNodeFromCache(connectionData, onComplete, onError);
        }

        /// <summary>
        /// Same preference as NodeChoice minus the refresh: header node, then queue head. When
        /// neither exists, the stream is cleared and the request fails with 500.
        /// </summary>
        private void ChooseNodeFromCache(IConnectionData connectionData, Action<IConnectionData> onComplete, Action<Exception> onError)
        {
            var cacheEntry = GetOrAddCacheEntry(connectionData);
            var headerString = string.Empty;

            if (HasHeaderDefinedTargetNode(connectionData))
            {
                Node nodeInHeader;
                if (TryGetHeaderDefinedTargetNode(connectionData, cacheEntry, out nodeInHeader))
                {
                    SetDataNodeChoice(
                        connectionData, 
                        nodeInHeader, 
                        false, 
                        cd =>
                            {
                                AuditLog.InfoFormat(
                                    new AuditLogData(cd, null, null, null),
                                    Format.AsInvariant($"New target uri chosen: {cd.TargetStreamUri}, {RetrieveKey(cd)}. (Set by {ServerNodeIdHeader}={nodeInHeader.LoadBalancingNode.NodeId})"));
                                onComplete.Invoke(cd);
                            },
                        onError);

                    return;
                } 
         
                // The header named a node that is not in the cache. The queue head is not tried;
                // the header value is only added to the warning below.
                headerString = Format.AsInvariant($" ({ServerNodeIdHeader}={connectionData.Request.Headers[ServerNodeIdHeader]} for this request)");
            }
            else if (cacheEntry.Nodes.TryPeek(out var peekNode) && peekNode != null)
            {
                SetDataNodeChoice(
                    connectionData, 
                    peekNode, 
                    true, 
                    cd =>
                        {
                            AuditLog.InfoFormat(
                                new AuditLogData(cd, null, null, null),
                                Format.AsInvariant($"New target uri chosen: {cd.TargetStreamUri}, {RetrieveKey(cd)}"));
                            onComplete.Invoke(cd);
                        },
                    onError);

                return;
            }

            // Clears any previously set target so the failed connection does not keep a stale
            // stream URI.
            connectionData.SetTargetStream(null);
            var key = RetrieveKey(connectionData);
            AuditLog.WarnFormat(new AuditLogData(connectionData, null, null, null), Format.AsInvariant($"No engine service is available for the following app: {key}.{headerString}"));
            onError.Invoke(new LoadBalancingHandlerException(() => string.Format(CultureInfo.InvariantCulture, "ProxyErrorCode.1000"), 500));
        }

        private void SetDataNodeChoice(IConnectionData connectionData, Node targetNode, bool tryNextNodeWhenFailing, Action<IConnectionData> onComplete, Action<Exception> onError)
        {
            int targetPort;
            var routeType = connectionData.Request.RouteType;
            switch (routeType)
            {
                case ProxyRouteType.MultiTenantEngineClientApi:
                    targetPort = 4949;
                    break;
                case ProxyRouteType.EngineExternalApi:
                    targetPort = 4899;
                    break;
                case ProxyRouteType.BrokerService:
                    targetPort = 4900;
                    break;
                case ProxyRouteType.EngineClientApi:
                    targetPort = targetNode.Uri.Port;
                    break;
                default:
                    // An unsupported route type fails before TargetNode or the stream is touched.
                    onError.Invoke(new RequestHandlerException(() => Localization.QPS.proxy_core_unknown_route_type));
                    return;
            }

            if (routeType == ProxyRouteType.BrokerService)
            {
                // A new Node is built instead of changing the cached one, so the node in the cache
                // keeps its original scheme and port.
                targetNode = new Node(new UriBuilder(targetNode.Uri) { Scheme = "https", Port = targetPort }.Uri, targetNode.LoadBalancingNode);
            }

            if (targetPort != targetNode.Uri.Port)
            {
                targetNode = new Node(new UriBuilder(targetNode.Uri) { Port = targetPort }.Uri, targetNode.LoadBalancingNode);
            }

            connectionData.TargetNode = targetNode;
            connectionData.SetTargetStream(
                targetNode.Uri,
                () =>
                {
                    // The connection is registered only after the stream has been set up
                    // successfully.
                    connectionData.VirtualProxy.ConnectionRegistry.Register(connectionData, true);

                    if (tryNextNodeWhenFailing)
                    {
                        SetNodeReachable(connectionData);
                    }

                    onComplete.Invoke(connectionData);
                },
                exception =>
                {
                    // Runs for every failure, including pinned nodes. It removes only when this
                    // host is the queue head, and it respects the FirstNodeReachable strike.
                    RemoveNodeChoice(connectionData, targetNode.Uri);

                    // Only transport-level failures on a queue-chosen node are retried. Each retry
                    // first removes or un-flags the head, so repeated failures work through the
                    // queue until it is empty and the request fails.
                    if (tryNextNodeWhenFailing && (exception is SocketException || exception is IOException || exception is ConnectionNotEstablishedException))
                    {
                        NodeChoice(connectionData, onComplete, onError);
                    }
                    else
                    {
                        onError.Invoke(exception);
                    }
                });
        }

        /// <summary>
        /// Null session and connection in the audit data; only the user is recorded. The same
        /// applies to LogDebug below.
        /// </summary>
        private void LogInfo(BaseUser user, string operation)
        {
            AuditLog.InfoFormat(
                    new AuditLogData(null, null, user, null),
                    "User {0}: {1}",
                    BaseUser.ToString(user),
                    operation);
        }

        private void LogDebug(BaseUser user, string operation)
        {
            AuditLog.DebugFormat(
                    new AuditLogData(null, null, user, null),
                    "User {0}: {1}",
                    BaseUser.ToString(user),
                    operation);
        }

        protected IQSLog AuditLog => _dependencies.AuditLog;
        protected IQSLog SystemLog => _dependencies.SystemLog;
    }
}
