// Stand-in for the maker's shared framework: the call context as the proxy fills it (the caller, its user and
// proxy information, security values by name), the engine's listener port, starting an engine for a service,
// and who counts as an anonymous user or a service account.
using System;
using System.Collections.Generic;
using System.Net;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Proxy;

namespace Garvovex.Sense.Common.Communication.REST.Server
{
    public partial interface ICallContext
    {
        void SetContext(string callerId, string securityTrace, string userDirectory, string userId, CallContext.ProxyInformation proxyInformation,
            HttpListenerRequest listenerRequest, string virtualProxyId, string virtualProxyPrefixId, string proxySubPath, string context);

        /// <summary>Security values by name (e.g. "UserDirectory", "UserId", "Context").</summary>
        IDictionary<string, List<object>> Security { get; }
    }

    public partial class CallContext
    {
        public sealed class ProxyInformation
        {
            public ProxyInformation(Guid proxyId, string proxyPrefix, ProxyRouteType routeType, string proxySessionId)
            {
                ProxyId = proxyId;
                ProxyPrefix = proxyPrefix;
                RouteType = routeType;
                ProxySessionId = proxySessionId;
            }

            public Guid ProxyId { get; }
            public string ProxyPrefix { get; }
            public ProxyRouteType RouteType { get; }
            public string ProxySessionId { get; }
        }

        public IDictionary<string, List<object>> Security { get; } = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        public ProxyInformation Proxy { get; private set; }
        public HttpListenerRequest ListenerRequest { get; private set; }

        public void SetContext(string callerId, string securityTrace, string userDirectory, string userId, ProxyInformation proxyInformation,
            HttpListenerRequest listenerRequest, string virtualProxyId, string virtualProxyPrefixId, string proxySubPath, string context)
        {
            Proxy = proxyInformation;
            ListenerRequest = listenerRequest;
            Security.Clear();
            void Put(string name, object value) => Security[name] = new List<object> { value ?? string.Empty };
            Put("CallerId", callerId);
            Put("SecurityTrace", securityTrace);
            Put("UserDirectory", userDirectory);
            Put("UserId", userId);
            Put("VirtualProxyId", virtualProxyId);
            Put("VirtualProxyPrefix", virtualProxyPrefixId);
            Put("ProxySubPath", proxySubPath);
            Put("Context", context);
        }
    }

    public partial interface IRESTEngineConfiguration
    {
        int ListenerPort { get; }
    }

    internal partial class RESTEngine
    {
        public int ListenerPort => _port;
    }

    public static class RESTEngineExtensions
    {
        /// <summary>Starts the engine of a service (one request thread per core).</summary>
        public static void Activate(this IRESTEngine engine, GarvovexSenseService service) => engine.Activate(1);

        /// <summary>An HTTPS engine; metrics are not collected by this stand-in.</summary>
        public static IRESTEngine Create(this IRESTEngineFactory factory, string basePath, int port, string name, bool enableMetrics, string temporaryPath = null) =>
            factory.Create(basePath, port, name, true, temporaryPath);
    }

    public static class CallContextExtensions
    {
        /// <summary>Anonymous users live in the NONE directory with ids starting "anonymous".</summary>
        public static bool IsAnonymousUser(this string userDirectory, string userId) =>
            string.Equals(userDirectory, "NONE", StringComparison.OrdinalIgnoreCase) &&
            userId != null && userId.StartsWith("anonymous", StringComparison.OrdinalIgnoreCase);

        /// <summary>Service accounts live in the INTERNAL directory with ids starting "sa_".</summary>
        public static bool IsServiceAccount(string userDirectory, string userId) =>
            string.Equals(userDirectory, "INTERNAL", StringComparison.OrdinalIgnoreCase) &&
            userId != null && userId.StartsWith("sa_", StringComparison.OrdinalIgnoreCase);
    }
}
