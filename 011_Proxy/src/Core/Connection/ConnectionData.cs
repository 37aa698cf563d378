/*
 * Holds the per-connection state of a proxied HTTP exchange: the client and target streams, the
 * parsed request, the chosen target and virtual proxy, and the authenticated session. The
 * constructor opens the connection and raises the active-connections counter, and Dispose undoes
 * both. Assigning Session copies caller, user and proxy-route data into the shared call context.
 * CollectHeaders builds the headers injected toward the target from the session, request, virtual
 * proxy settings and configuration. GetAuthenticationModuleUri records the client's target URI in
 * the client-target map and builds the login redirect that carries its id.
 */
namespace Proxy.Core.Connection
{
    using System;
    using Ioc;
    using Garvovex.Sense.Common.Ioc.Attributes;
    using Monitoring;
    using Proxy.Domain.Model;
    using Proxy.Util;
    using SessionEstablishment.Authentication;
    using Settings;
    using Garvovex.Sense.Common;
    using Garvovex.Sense.Common.Communication.REST.Server;
    using Garvovex.Sense.ExtendedFramework;
    using Garvovex.Sense.ExtendedFramework.Extensions;
    using Garvovex.Sense.Logging;
    using System.Collections.Generic;
    using System.Linq;
    using Garvovex.Sense.Communication.Communication;
    using Garvovex.Sense.Communication.Communication.Header;
    using Garvovex.Sense.Communication.Communication.Proxy;
    using Garvovex.Sense.Communication.Communication.Security;

    /// <summary>
    /// One instance per lifetime scope. It owns ContainingScope and both streams, and it releases
    /// all of them in Dispose.
    /// </summary>
    [IoCInstancePerLifetime]
    public sealed class ConnectionData : IConnectionData, IDisposable
    {
        /// <summary>
        /// Backing field for Session. The Session setter pushes identity into the call context as a
        /// side effect.
        /// </summary>
        private SessionLogic.SessionData _session;
        private readonly IClientTargetUriMap _clientTargetUriMap;
        private readonly IProxyConfiguration _configuration;
        private readonly IProxyEnvironment _environment;
        private readonly ICallContext _callContext;
        private readonly IPerformanceInfo _performanceInfo;
        /// <summary>
        /// Guards Dispose so that a disposal it reports as done is skipped.
        /// </summary>
        private readonly DisposeLock _disposeLock = new DisposeLock();
        /// <summary>
        /// The type used as the logger category for AuditLog.
        /// </summary>
        private static readonly Type _declaringType = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;
        /// <summary>
        /// A shared empty sequence, so that UserAttributes never yields null when there is no
        /// session.
        /// </summary>
        private static readonly IEnumerable<ModuleBase.SessionUserAttribute> _noAttrs = Enumerable.Empty<ModuleBase.SessionUserAttribute>();

        /// <summary>
        /// Leaves every dependency null, so members that read them need a populated instance.
        /// </summary>
        public ConnectionData()
        {
        }

        public ConnectionData(
            IPerformanceInfo performanceInfo,
            ITreeLifetimeScope containingScope,
            Communication.Streams.IAsyncStreamFactory asyncStreamFactory,
            IProxyConfiguration configuration,
            IProxyEnvironment environment,
            IQSLogManager logManager,
            ICallContext callContext,
            IClientTargetUriMap clientTargetUriMap,
            bool secureRequest = true)
        {
            // logManager is only used to build AuditLog, so it is checked here instead of being
            // stored.
            if (logManager == null)
            {
                throw new ArgumentNullException("logManager");
            }

            _performanceInfo = performanceInfo ?? throw new ArgumentNullException("performanceInfo");
            ContainingScope = containingScope ?? throw new ArgumentNullException("containingScope");
            AsyncStreamFactory = asyncStreamFactory ?? throw new ArgumentNullException("asyncStreamFactory");
            _configuration = configuration ?? throw new ArgumentNullException("configuration");
            _environment = environment ?? throw new ArgumentNullException("environment");
            _callContext = callContext ?? throw new ArgumentNullException("callContext");
            _clientTargetUriMap = clientTargetUriMap ?? throw new ArgumentNullException("clientTargetUriMap");

            // Every null check above runs before any side effect, so a rejected call never bumps
            // the counter.
            AuditLog = logManager.GetLogger(Facility.Proxies, _declaringType);
            State = ConnectionState.Open;
            // Paired with the decrement in Dispose. A connection that is never disposed leaves the
            // counter raised.
            _performanceInfo.IncrementCounter(ProxyPerformanceCounter.ActiveConnections);
            // A fresh GUID string, so every connection gets a distinct id for log lines.
            ConnectionId = Guid.NewGuid().ToString();
            SecureRequest = secureRequest;
            AccessTypeResult = null;
        }

        public IQSLog AuditLog { get; }

        public Communication.Streams.IAsyncStreamFactory AsyncStreamFactory { get; }

        public ITreeLifetimeScope ContainingScope { get; }

        public string ConnectionId { get; }

        public ConnectionState State { get; set; }

        /// <summary>
        /// Rebuilt on every read, never cached, so it reflects the current Session, Target and
        /// Request.
        /// </summary>
        public IDictionary<string, string> InjectHeaders => CollectHeaders();

        public SessionLogic.SessionData Session
        {
            get { return _session; }
            // Setting null only clears the field and leaves the call context as it was.
            set
            {
                _session = value;
                if (_session == null)
                {
                    return;
                }

                // Forces collection of all headers, so client environment data is included even
                // when the virtual proxy does not require extended security.
                var headers = CollectHeaders(forceCollectAllHeaders: true);
                Guid proxyId = Guid.Empty;
                string proxyPrefix = string.Empty;
                ProxyRouteType routeType = default(ProxyRouteType);
                // A missing security or proxy-session header becomes an empty string, not null.
                string callerId = headers.ContainsKey("X-Garvovex-Security") ? headers["X-Garvovex-Security"] : "";
                string proxySessionId = headers.ContainsKey("X-Garvovex-ProxySession") ? headers["X-Garvovex-ProxySession"] : "";
                // CollectHeaders has just written the proxy-id header from configuration, so this
                // parses back the value the proxy itself generated. If parsing fails, every part
                // is reset so half-parsed output is not used.
                if (headers.ContainsKey("X-Garvovex-ProxyId") && !HttpConstants.ParseProxyHeaderValue(headers["X-Garvovex-ProxyId"], out proxyId, out proxyPrefix, out routeType))
                {
                    proxyId = Guid.Empty;
                    proxyPrefix = string.Empty;
                    routeType = default(ProxyRouteType);
                }
                var proxyInformation = new CallContext.ProxyInformation(proxyId, proxyPrefix, routeType, proxySessionId);

                // Only caller id, user and proxy route are set here. The listener, virtual proxy
                // and subpath fields are cleared to null or empty.
                _callContext.SetContext(
                    callerId, securityTrace: null,
                    userDirectory: _session.UserDirectory,
                    userId: _session.UserId,
                    proxyInformation: proxyInformation,
                    listenerRequest: null,
                    virtualProxyId: null,
                    virtualProxyPrefixId: "",
                    proxySubPath: "",
                    context: "");
            }
        }

        public IEnumerable<ModuleBase.SessionUserAttribute> UserAttributes => Session == null ? _noAttrs : Session.Attributes;

        public bool IsAuthenticated => Session != null;

        /// <summary>
        /// Requires a session, so unauthenticated connections are never reported as anonymous.
        /// </summary>
        public bool IsAnonymousSession => Session != null && Session.UserDirectory.IsAnonymousUser(Session.UserId);

        public Request Request { get; set; }

        public bool SecureRequest { get; }

        public AsyncStream ClientStream { get; set; }

        public string ClientHost { get; set; }

        public Target Target { get; set; }

        public AsyncStream TargetStream { get; set; }

        public Uri TargetStreamUri { get; set; }

        public SessionEstablishment.Node TargetNode { get; set; }

        public string ResponseSetCookie { get; set; }

        public bool IsRedirectionSent { get; set; }

        public IVirtualProxy VirtualProxy { get; set; }

        public Uri LoginUri
        {
            get
            {
                // Null means no login is needed. An authenticated connection still gets a login
                // URI when the virtual proxy is always-anonymous and the session is anonymous, so
                // that user can sign in properly.
                return IsAuthenticated && !(VirtualProxy.Settings.AnonymousAccessMode == AnonymousAccessModeEnum.AlwaysAnonymous && IsAnonymousSession) ? null : GetAuthenticationModuleUri(createClientTargetUriId: true);
            }
        }

        public Uri LogoutUri
        {
            get
            {
                // Logout is offered only to a named, non-anonymous session. The path is built
                // under the request's proxy prefix.
                return !IsAuthenticated || IsAnonymousSession ? null : Request.CreateUri("qps/user");
            }
        }

        /// <summary>
        /// Returns null unless the virtual proxy uses Ticket or SAML authentication. As a side
        /// effect it may store a new target id in Request.UriId, which then goes on the redirect as
        /// targetId.
        /// </summary>
        public Uri GetAuthenticationModuleUri(bool createClientTargetUriId, bool createTargetUriId = false)
        {
            //if the Authentication Method is not Module 
            if (!this.AuthenticationModuleAllowed())
            {
                return null;
            }

            var proxySettings = _configuration.ProxySettings.ProxyService.Settings; 
  
            UriBuilder uriBuilder;

            if (createClientTargetUriId)
            {
                // WebSocket requests cannot be reloaded in place, so the page to return to comes
                // from the reloadUri query parameter when one is present.
                var queryUri = Request.IsWebSocket ? Request.QueryString["reloadUri"] : null;
                var targetUri = string.IsNullOrWhiteSpace(queryUri) ? Request.Uri : new Uri(queryUri);

                Request.UriId = _clientTargetUriMap.CreateTargetId(targetUri);
            }
            else if (createTargetUriId)
            {
                // The caller names the return target through the targetUri query parameter and
                // falls back to the request's own URI.
                var queryUri = Request.QueryString["targetUri"];
                var targetUri = string.IsNullOrWhiteSpace(queryUri) ? Request.Uri : new Uri(queryUri);

                // When neither flag is set, UriId keeps whatever value it had before, possibly
                // empty.
                Request.UriId = _clientTargetUriMap.CreateTargetId(targetUri);
            }

            // Send this request to the IDP
            if (VirtualProxy.Settings.AuthenticationMethod == AuthenticationMethodEnum.SAML)
            {
                // For SAML the identity provider redirect replaces the module URI entirely, and no
                // targetId parameter is added here.
                return VirtualProxy.SamlAuthenticationHandler.GetRedirectToIdpUri(Request.UriId);
            }

            if (VirtualProxy.AuthenticationModuleRedirectUri != null)
            {
                // Example: with a rest root of "r" and prefix "p" the path is "r/p/". With no
                // prefix it is "r/".
                var restPath = _environment.ProxyRestRoot + "/" + (Request.HasProxyPrefix ? Request.ProxyPrefix + "/" : string.Empty);
                // The external module is told where to report back: always HTTPS on this node's
                // host name and REST listen port.
                var redirectUri = new UriBuilder
                {
                    Scheme = Uri.UriSchemeHttps,
                    Host = _environment.HostName,
                    Port = proxySettings.RestListenPort,
                    Path = restPath
                }.Uri;

                uriBuilder = new UriBuilder(VirtualProxy.AuthenticationModuleRedirectUri);
                uriBuilder.AddQueryParameter("proxyRestUri", redirectUri.ToString(), forceAdd: true);
            }
            else
            {
                // The user agent is matched against the virtual proxy's device pattern to choose
                // Windows or forms authentication.
                var authenticationPath = (this.WindowsAuthenticationEnabledClient() ? "internal_windows_authentication" : "internal_forms_authentication") + "/";

                // When port redirection is disabled, the login path stays on the client's host,
                // port and proxy prefix.
                if (QPSMain.DisableAuthenticationPortRedirection)
                {
                    uriBuilder = Request.CreateUriBuilder(path: authenticationPath);
                }
                else
                {
                    // Otherwise the prefix is dropped and the port is switched to the dedicated
                    // authentication listener. The plain or TLS variant follows this connection's
                    // SecureRequest.
                    uriBuilder = Request.CreateUriBuilder(path: authenticationPath, prependPrefix: false);
                    uriBuilder.Port = SecureRequest
                        ? proxySettings.AuthenticationListenPort
                        : proxySettings.UnencryptedAuthenticationListenPort;
                }
            }

            // Added on every non-SAML path so the authentication result can be matched back to the
            // stored target URI.
            uriBuilder.AddQueryParameter("targetId", Request.UriId, forceAdd: true);

            return uriBuilder.Uri;
        }

        /// <summary>
        /// The Origin of the current connection.
        /// NOTE: This value could be null / empty
        /// </summary>
        public string Origin
        {
            get
            {
                if (_callContext == null)
                {
                    return string.Empty;
                }
                try
                {
                    // Any failure, such as a missing key or an empty sequence, yields an empty
                    // string instead of an exception.
                    return _callContext.Security["Context"].First().ToString();
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        public AccessTypeResult AccessTypeResult { get; set; }

        /// <summary>
        /// Order matters: deregister from the virtual proxy first, then release the counter, the
        /// child scope and the streams.
        /// </summary>
        public void Dispose()
        {
            if (_disposeLock.Disposed)
            {
                return;
            }

            VirtualProxy?.ConnectionRegistry.Deregister(this);

            _performanceInfo?.DecrementCounter(ProxyPerformanceCounter.ActiveConnections);
            ContainingScope.SafeDispose();

            if (ClientStream != null && !ClientStream.Closed)
            {
                if (AuditLog != null && AuditLog.IsDebugEnabled)
                {
                    AuditLog.DebugFormat("{0}.Dispose, closing; {1} <-> {2}", "CD", ClientStream.LocalEndPoint, ClientStream.RemoteEndPoint);
                }

                ClientStream.Close();
            }

            // Cleared even when the stream was already closed, so no reference is kept.
            ClientStream = null;

            if (TargetStream != null && !TargetStream.Closed)
            {
                if (AuditLog != null && AuditLog.IsDebugEnabled)
                {
                    AuditLog.DebugFormat("{0}.Dispose, closing; {1} <-> {2}", "CD", TargetStream.LocalEndPoint, TargetStream.RemoteEndPoint);
                }

                TargetStream.Close();
            }

            // Goes through SetTargetStream so that TargetStreamUri is cleared along with the
            // stream.
            this.SetTargetStream(null);
            Target = null;
        }

        /// <summary>
        /// Assembles headers in a HeaderContainer and returns its backing dictionary. It needs
        /// VirtualProxy and Request to be set.
        /// </summary>
        private IDictionary<string, string> CollectHeaders(bool forceCollectAllHeaders = false)
        {
            var headers = new HeaderContainer();

            ClientEnvironmentParameters clientEnvironmentParameters = null;
            if (forceCollectAllHeaders || VirtualProxy.Settings.ExtendedSecurityEnvironment)
            {
                // A missing user agent is passed as an empty string.
                clientEnvironmentParameters = new ClientEnvironmentParameters(Request.UserAgent ?? string.Empty, ClientHost);
            }

            // Attributes come from the session, or are empty without one. The license context
            // follows the access type decided earlier, or None when none has been set.
            SecurityHeaderHelper.SetSecurity(headers,Request.SecureRequest,Request.ProxySubpath,Request.Type,clientEnvironmentParameters, UserAttributes.Select(ua => Tuple.Create(ua.Attribute, ua.Value)),GetLicenseContext(AccessTypeResult?.AccessType),userSessionBased: true,standaloneMode: null);

            if (Session != null)
            {
                // Capabilities come from the meta-session that the virtual proxy's session client
                // holds for this session id.
                var metaSession = VirtualProxy.SessionClient.GetMetaSession(Session.SessionId);
                SecurityHeaderHelper.SetUser(headers, Session.UserDirectory,Session.UserId,Session.SessionId);

                var sessionCapabilities = metaSession?.Capabilities;
                // Empty or missing capabilities leave the header unset, not present with an empty
                // value.
                if (sessionCapabilities != null && sessionCapabilities.Any()) //Check if the list is non-empty, otherwise leave the header empty
                {
                    headers["X-Garvovex-Capabilities"]=HttpConstants.GenerateCapabilitiesHeaderValue(sessionCapabilities);
                }
            }
            if (!string.IsNullOrEmpty(Target?.App))
            {
                headers["X-Garvovex-App"]=Target.App;
            }

            //Inject X-Garvovex-ProxyId header 
            if (_configuration?.ProxySettings != null)
            {
                // The header encodes the proxy service id, the virtual proxy prefix and the
                // request's route type. The Session setter parses it back.
                headers["X-Garvovex-ProxyId"] = HttpConstants.GenerateProxyHeaderValue(
                   _configuration.ProxySettings.ProxyService.ID,
                   VirtualProxy.Settings.Prefix,
                   Request.RouteType);
            }


            // Inject X-Garvovex-Trace header
            headers["X-Garvovex-Trace"] = Request.PacketId + ":::";

            InjectForwardHeaders(headers);

            var headersDictionary = headers.Backing;
            // Logs the full header set at debug level before returning it.
            AuditLog.DebugEnumerable(headersDictionary, "Headers that will be injected: ");
            return headersDictionary;
        }

        /// <summary>
        /// Supplies forwarded host and protocol only when the incoming request did not carry them,
        /// so upstream values pass through.
        /// </summary>
        private void InjectForwardHeaders(HeaderContainer headers)
        {
            if (Request.Headers?.Forwarded?.Host == null)
            {
                // The port is picked by the request's SecureRequest. Example: host "n1" with a TLS
                // listen port of 443 gives "n1:443".
                var port = Request.SecureRequest
                    ? _configuration.ProxySettings.ProxyService.Settings.ListenPort
                    : _configuration.ProxySettings.ProxyService.Settings.UnencryptedListenPort;
                headers["X-Forwarded-Host"] = Format.AsInvariant($"{_configuration.ProxySettings.ProxyService.ServerNodeConfiguration.HostName}:{port}");
            }
            if (Request.Headers?.Forwarded?.Proto == null)
            {
                headers["X-Forwarded-Proto"] = Request.Protocol;
            }
        }

        /// <summary>
        /// Maps the access type to a license context. Null or unmapped values give None.
        /// </summary>
        private static SecurityHeaderHelper.LicenseContextEnum GetLicenseContext(AccessTypeEnum? accessType)
        {
            if (accessType.HasValue)
            {
                switch (accessType.Value)
                {
                    case AccessTypeEnum.Default: return SecurityHeaderHelper.LicenseContextEnum.Analytics;
                    case AccessTypeEnum.Login: return SecurityHeaderHelper.LicenseContextEnum.LoginAccess;
                    case AccessTypeEnum.ConnectLogin: return SecurityHeaderHelper.LicenseContextEnum.ConnectLogin;
                    case AccessTypeEnum.ConnectRequest: return SecurityHeaderHelper.LicenseContextEnum.ConnectRequest;
                    case AccessTypeEnum.Anonymous: return SecurityHeaderHelper.LicenseContextEnum.SessionAccess;
                }
            }
            return SecurityHeaderHelper.LicenseContextEnum.None;
        }

    }
}
