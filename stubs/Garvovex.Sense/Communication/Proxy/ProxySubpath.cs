// Stand-in for the maker's shared framework: the fixed first path segments the proxy knows
// (after any virtual proxy prefix), with the route and anonymous access that go with each.
using System.Collections.Generic;
using System.Linq;

namespace Garvovex.Sense.Communication.Communication.Proxy
{
    public enum ProxySubpath
    {
        None = 0,
        Unknown,
        RootPath,
        Hub,
        /// <summary>The hub's own engine connections: the same subpath as Hub.</summary>
        HubApp = Hub,
        Sense,
        Garvovex,
        Resources,
        Ticket,
        Login,
        Sso,
        /// <summary>The assertion consumer: the same subpath as Sso.</summary>
        SamlAcsExternal = Sso,
        SamlSlsExternal,
        DeviceFlow,
        DirectConnectStream,
        /// <summary>The engine's client API ("api"), where the bot channel's /api/messages also arrives.</summary>
        Api,
        Qrs
    }

    /// <summary>How anonymous users may use a subpath: None puts no limit on them, Partial allows only some paths.</summary>
    public enum SubpathAnonymousAccess
    {
        None,
        Partial
    }

    public sealed class ProxySubpathInfo
    {
        public ProxySubpathInfo(string subpath, ProxyRouteType httpRoute, ProxyRouteType webSocketRoute, SubpathAnonymousAccess anonymousAccess = SubpathAnonymousAccess.None)
        {
            Subpath = subpath;
            HttpRoute = httpRoute;
            WebSocketRoute = webSocketRoute;
            AnonymousAccess = anonymousAccess;
        }

        /// <summary>The path segment, as written in URLs.</summary>
        public string Subpath { get; }

        public ProxyRouteType HttpRoute { get; }

        public ProxyRouteType WebSocketRoute { get; }

        public SubpathAnonymousAccess AnonymousAccess { get; }
    }

    public static class ProxySubpaths
    {
        /// <summary>Every subpath that is a path segment; each segment belongs to one subpath.</summary>
        public static readonly IReadOnlyDictionary<ProxySubpath, ProxySubpathInfo> Map = new Dictionary<ProxySubpath, ProxySubpathInfo>
        {
            [ProxySubpath.Hub] = new ProxySubpathInfo("hub", ProxyRouteType.Engine, ProxyRouteType.Engine),
            [ProxySubpath.Sense] = new ProxySubpathInfo("sense", ProxyRouteType.Engine, ProxyRouteType.Resource),
            [ProxySubpath.Garvovex] = new ProxySubpathInfo("garvovex", ProxyRouteType.Engine, ProxyRouteType.Resource),
            [ProxySubpath.Resources] = new ProxySubpathInfo("resources", ProxyRouteType.Engine, ProxyRouteType.Engine),
            [ProxySubpath.Ticket] = new ProxySubpathInfo("ticket", ProxyRouteType.Engine, ProxyRouteType.Engine),
            [ProxySubpath.Login] = new ProxySubpathInfo("login", ProxyRouteType.Engine, ProxyRouteType.Engine),
            [ProxySubpath.Sso] = new ProxySubpathInfo("sso", ProxyRouteType.Engine, ProxyRouteType.Engine),
            [ProxySubpath.SamlSlsExternal] = new ProxySubpathInfo("samlsls", ProxyRouteType.Engine, ProxyRouteType.Engine),
            // The proxy's own API on its listen port (/qps/user, /qps/logout, ...): answered by the proxy itself.
            [ProxySubpath.DeviceFlow] = new ProxySubpathInfo("qps", ProxyRouteType.PublicApi, ProxyRouteType.PublicApi),
            [ProxySubpath.DirectConnectStream] = new ProxySubpathInfo("dcs", ProxyRouteType.Engine, ProxyRouteType.Engine),
            [ProxySubpath.Api] = new ProxySubpathInfo("api", ProxyRouteType.EngineClientApi, ProxyRouteType.EngineClientApi),
            [ProxySubpath.Qrs] = new ProxySubpathInfo("qrs", ProxyRouteType.GlobalService, ProxyRouteType.GlobalService, SubpathAnonymousAccess.Partial)
        };

        /// <summary>The subpath segments, which no virtual proxy prefix may take.</summary>
        public static IEnumerable<string> ForbiddenVirtualProxyPrefixes => Map.Values.Select(v => v.Subpath);
    }

    public static class ProxyUrlSubpathExtensions
    {
        /// <summary>The route of a request: by its subpath, and whether it is a WebSocket.</summary>
        public static ProxyRouteType RouteType(this ProxySubpath subpath, ProxyRequestType requestType)
        {
            if (subpath == ProxySubpath.RootPath)
            {
                return ProxyRouteType.Engine;
            }
            if (!ProxySubpaths.Map.TryGetValue(subpath, out var info))
            {
                return ProxyRouteType.Unknown;
            }
            return requestType == ProxyRequestType.WebSocket ? info.WebSocketRoute : info.HttpRoute;
        }

        public static SubpathAnonymousAccess AnonymousAccess(this ProxySubpath subpath)
            => ProxySubpaths.Map.TryGetValue(subpath, out var info) ? info.AnonymousAccess : SubpathAnonymousAccess.None;

        /// <summary>The subpath as a user sees it in the URL, e.g. "hub"; "/" for the root.</summary>
        public static string ToUserString(this ProxySubpath subpath)
        {
            if (ProxySubpaths.Map.TryGetValue(subpath, out var info))
            {
                return info.Subpath;
            }
            return subpath == ProxySubpath.RootPath ? "/" : subpath.ToString();
        }
    }
}
