// Stand-in for the maker's shared framework: where the proxy sends a request, and what kind of
// request it is.
namespace Garvovex.Sense.Communication.Communication.Proxy
{
    /// <summary>
    /// The destination class of a request. Some names are one destination seen from different
    /// steps of the proxy: EngineClientApi, EngineData and Resource are engine client traffic
    /// (Engine, sent to the engine node's own port), and GlobalService is the central repository
    /// (CentralRepository).
    /// </summary>
    public enum ProxyRouteType
    {
        Unknown = 0,
        Engine,
        EngineClientApi = Engine,
        EngineData = Engine,
        Resource = Engine,
        CentralRepository,
        GlobalService = CentralRepository,
        ChartSharingServiceRepository,
        BrokerService,
        QrsServerNodeRepository,
        DataServicesRepository,
        EngineSpecificRepository,
        MultiTenantEngineClientApi,
        EngineExternalApi,
        HubService,
        ResourcesService,
        QialikoService,
        FormDataService,
        DesktopService,
        Printing,
        SsoLogin,
        SsoAuthentication,
        PublicApi,
        QMC,
        Identity,
        Qvajaxzfc,
        Qvajaxzfc3,
        Resourcesajax,
        Resourcesajax3,
        Qvsessionlogout,
        Websocket,
        WebServerAuthentication,
        JwtAuthentication,
        Refresh
    }

    /// <summary>
    /// What the proxy does with a request. The URL parser's names and the request handler's
    /// names are the same kinds: a plain HTTP request is forwarded (Http), an upgrade becomes a
    /// WebSocket, an OPTIONS request is a CORS preflight, and a request the proxy answers itself
    /// (over its own listener) is an Api call.
    /// </summary>
    public enum ProxyRequestType
    {
        None = 0,
        Unknown,
        Http,
        NewHttpRequestReturnResponse = Http,
        WebSocket,
        NewWebSocketRequest = WebSocket,
        Preflight,
        Options = Preflight,
        OptionsRequestReturnResponse = Preflight,
        Api,
        NewHttpsRequestReturnResponse = Api,
        RedirectRequest,
        GetWelcomepage,
        WEBDAV
    }
}
