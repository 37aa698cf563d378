using System;
using System.Reflection;
using Proxy.Communication.Http;
using Proxy.Communication.HttpChannel;
using Proxy.Communication.WebSocketProtocol;
using Proxy.Core.Connection;
using Proxy.Core.Connection.Validation;
using Proxy.Exceptions;
using Proxy.Localization;
using Proxy.Settings;
using Proxy.Util;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.Logging;

namespace Proxy.SessionEstablishment
{
    /// <summary>
    /// Picks how a request leaves the proxy toward the client: a login redirect, a plain 301 or 302
    /// redirect, or a forward to the authentication listener. Every redirect path closes the
    /// connection once the headers are written, so the same connection never carries a later
    /// request.
    /// </summary>
    public class RedirectionHandler : IRedirectionHandler
    {
        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;

        private readonly IQSLog _auditLog;
        private readonly IProxyWebSocketFactory _proxyWebSocketFactory;
        private readonly IConnectionDataValidator _connectionDataValidator;
        /// <summary>
        /// Resolved only through .Value inside the methods, never in the constructor, so the cyclic
        /// dependency is not built while this instance is being constructed.
        /// </summary>
        private readonly Lazy<IHttpChannelHandler> _httpChannelHandler;
        private readonly IProxyEnvironment _proxyEnvironment;
        private readonly IProxyConfiguration _proxyConfiguration;

        /// <summary>
        ///     Initializes a new instance of the RedirectionHandler class.
        /// </summary>
        /// <param name="logManager"></param>
        /// <param name="proxyWebSocketFactory"></param>
        /// <param name="connectionDataValidator"></param>
        /// <param name="httpChannelHandler">
        ///     Lazy as it creates a cyclic dependancy with the HttpChannelHandler. If not lazy, Autofac
        ///     will fail.
        /// </param>
        /// <param name="proxyEnvironment"></param>
        /// <param name="proxyConfiguration"></param>
        public RedirectionHandler(IQSLogManager logManager, IProxyWebSocketFactory proxyWebSocketFactory,
            IConnectionDataValidator connectionDataValidator, Lazy<IHttpChannelHandler> httpChannelHandler, IProxyEnvironment proxyEnvironment, IProxyConfiguration proxyConfiguration)
        {
            if (logManager == null)
            {
                throw new ArgumentNullException("logManager");
            }
            // logManager is checked before this line because it is dereferenced here, unlike the
            // other dependencies, which are only stored.
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
            _proxyWebSocketFactory = proxyWebSocketFactory ?? throw new ArgumentNullException("proxyWebSocketFactory");
            _connectionDataValidator = connectionDataValidator ?? throw new ArgumentNullException("connectionDataValidator");
            _httpChannelHandler = httpChannelHandler ?? throw new ArgumentNullException("httpChannelHandler");
            _proxyEnvironment = proxyEnvironment ?? throw new ArgumentNullException("proxyEnvironment");
            _proxyConfiguration = proxyConfiguration ?? throw new ArgumentNullException("proxyConfiguration");
        }


        /// <summary>
        ///     ForwardToInternalAuthentication
        /// </summary>
        /// <param name="connectionData"> The <see cref="IConnectionData" />.</param>
        /// <param name="onComplete"> The on complete.</param>
        /// <param name="onError"> The on error.</param>
        public void ForwardToInternalAuthentication(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
        {
            // AuthenticationListenPort might be set at HandleLocalhostCall and thus potentially using a different port the the target server. 
            if (connectionData.TargetStreamUri != null && connectionData.TargetStreamUri.Port == _proxyConfiguration.ProxySettings.ProxyService.Settings.AuthenticationListenPort)
            {
                // The current target stream already points at the authentication port, so the
                // request is forwarded over it rather than opening a second stream.
                _httpChannelHandler.Value.ForwardRequestReturnResponse(connectionData, onComplete, onError);
                return;
            }
            Uri authenticationUri = new UriBuilder(Uri.UriSchemeHttps, _proxyEnvironment.HostName,
                            _proxyConfiguration.ProxySettings.ProxyService.Settings.AuthenticationListenPort, connectionData.Request.Headers.Path).Uri;
            connectionData.AsyncStreamFactory.CreateStreamToServer(authenticationUri, connectionData,
                       stream =>
                       {
                           // The new stream must be set as the target before forwarding, because
                           // the channel handler writes to the connection's current target stream.
                           connectionData.SetTargetStream(stream);

                           _httpChannelHandler.Value.ForwardRequestReturnResponse(connectionData, onComplete, onError);
                       }, onError);
        }

        /// <summary>
        ///     Redirects the current request to the authentication module.
        /// </summary>
        /// <param name="connectionData"> The <see cref="IConnectionData" />.</param>
        /// <param name="onComplete"> The on complete.</param>
        /// <param name="onError"> The on error.</param>
        public void RedirectToAuthentication(IConnectionData connectionData, Action onComplete,
            Action<Exception> onError)
        {
            // The trailing true and the login and logout URIs go to the client in the single
            // WebSocket message below. The HTTP branch does not use this object.
            ClientAuthenticationInformation clientAuthenticationInformation = new ClientAuthenticationInformation(connectionData.LoginUri, connectionData.LogoutUri, null, null, null, true);

            if (connectionData.Request.IsWebSocket)
            {
                // A WebSocket client can't follow a 302, so it gets the authentication details as
                // one message instead. This check comes before the authentication-allowed test, so
                // WebSocket requests never get the 401 below.
                _proxyWebSocketFactory.AcceptWebSocketAndSendSingleMessage(connectionData,
                    clientAuthenticationInformation, onComplete);
                return;
            }

            // Disallow redirection from an already authenticated request. 
            // This may be caused by a external authentication module or a redirect attempt to something other than the auth-module.  
            if (!connectionData.AuthenticationModuleAllowed())
            {
                // The connection is marked closed before the error is raised, so it is not reused
                // for another request after the 401.
                connectionData.State = ConnectionState.Closed;
                onError(new RequestHandlerException(() => QPS.proxy_core_unable_to_authenticate_request,
                    401));

                return;
            }

            // The authentication module Uri can be misstransformed when user has turned on SSL. 
            Uri authUri = connectionData.GetAuthenticationModuleUri(true);

            if (authUri == null)
            {
                // A null URI would make SetStandardHeaders fail on OriginalString, so the request
                // ends here with a 500 before any header is written.
                onError(new RequestHandlerException(() => "Internal error", 500));
                return;
            }

            IHttpResponseHeaders responseHeaders = new HttpResponseHeaders
            {
                Version = "HTTP/1.1",
                Code = "302",
                Reason = "Authenticate at this location"
            };

            // No need for caching here at all; it's a redirect response. 
            responseHeaders["Cache-Control"] = "no-cache, no-store, must-revalidate";

            // This sets the Location, Content-Length and ordinary response headers. It has to run
            // before WriteToStream or the 302 goes out without Location.
            SetStandardHeaders(connectionData, responseHeaders, authUri);

            _auditLog.InfoFormat(new AuditLogData(connectionData), "Authentication required, redirecting client@{0} to {1}",
                connectionData.ClientStream.RemoteUri, authUri);

            // The state is set to Closed only after the headers are fully written. A write failure
            // reaches onError and leaves the state as it was.
            responseHeaders.WriteToStream(false, connectionData.ClientStream, () =>
            {
                connectionData.State = ConnectionState.Closed;

                onComplete();
            }, onError);
        }

        /// <summary>
        ///     Sends a 302 (Moved Temporarily) redirect.
        /// </summary>
        /// <param name="connectionData">
        ///     It must contain the response headers.
        /// </param>
        /// <param name="targetUri">
        ///     Specify the target of the redirection request. If left the header target uri will be used.
        /// </param>
        /// <param name="onComplete">
        ///     Invoked when the function is done executing.
        /// </param>
        /// <param name="onError">
        ///     Invoked when an error occures.
        /// </param>
        /// <remarks>
        ///     This function is meant to be used with http(s) domain redirects. If this function needs to use by other type
        ///     of redirect (eg SAML SAA Http-Redirect bindings). Then this function has to be refactored or another function has
        ///     to be writen.
        /// </remarks>
        public void SendTemporaryRedirect(IConnectionData connectionData, Action onComplete,
            Action<Exception> onError, Uri targetUri = null)
        {
            var responseHeaders = new HttpResponseHeaders
            {
                Version = "HTTP/1.1",
                Code = "302",
                Reason = "Moved Temporarily"
            };

            SendRedirect(responseHeaders,connectionData, onComplete, onError, targetUri);

        }


        /// <summary>
        ///     Sends a 301 (Moved permanently) redirect
        /// </summary>
        /// <param name="connectionData">
        ///     It must contain the response headers.
        /// </param>
        /// <param name="targetUri">
        ///     Specify the target of the redirection request. If left the header target uri will be used.
        /// </param>
        /// <param name="onComplete">
        ///     Invoked when the function is done executing.
        /// </param>
        /// <param name="onError">
        ///     Invoked when an error occures.
        /// </param>
        /// <remarks>
        ///     This function is meant to be used with http(s) domain redirects. If this function needs to use by other type
        ///     of redirect (eg SAML SAA Http-Redirect bindings). Then this function has to be refactored or another function has
        ///     to be writen.
        /// </remarks>
        public void SendPermanentRedirect(IConnectionData connectionData, Action onComplete,
            Action<Exception> onError, Uri targetUri = null)
        {
            var responseHeaders = new HttpResponseHeaders
            {
                Version = "HTTP/1.1",
                Code = "301",
                Reason = "Moved Permanently"
            };

            SendRedirect(responseHeaders, connectionData, onComplete, onError, targetUri);
        }


        /// <summary>
        ///     Sets a the response headers for a redirect.
        /// </summary>
        /// <param name="responseHeaders">
        ///     Response code and response reason are the only thing not set by this function.
        /// </param>
        /// <param name="connectionData">
        ///     It must contain the response headers.
        /// </param>
        /// <param name="targetUri">
        ///     Specify the target of the redirection request. If left the header target uri will be used.
        /// </param>
        /// <param name="onComplete">
        ///     Invoked when the function is done executing.
        /// </param>
        /// <param name="onError">
        ///     Invoked when an error occures.
        /// </param>
        /// <remarks>
        ///     This function is meant to be used with http(s) domain redirects. If this function needs to use by other type
        ///     of redirect (eg SAML SAA Http-Redirect bindings). Then this function has to be refactored or another function has
        ///     to be writen.
        /// </remarks>
        private void SendRedirect(IHttpResponseHeaders responseHeaders, IConnectionData connectionData,
            Action onComplete, Action<Exception> onError, Uri targetUri = null)
        {
            // With no target given, Location falls back to the request's own URI. The URL parser
            // rewrites the request path before this point, so the client is sent to the corrected
            // path.
            SetStandardHeaders(connectionData, responseHeaders, targetUri ?? connectionData.Request.Uri);

            // false is passed as in the other redirect, and the connection is closed only after a
            // successful write.
            responseHeaders.WriteToStream(false, connectionData.ClientStream, () =>
            {
                connectionData.State = ConnectionState.Closed;

                onComplete();
            }, onError);
        }


        /// <summary>
        ///     Sets the standard headers.
        /// </summary>
        /// <param name="connectionData"> The <see cref="IConnectionData" />.</param>
        /// <param name="responseHeaders"> The response headers.</param>
        /// <param name="locationUri"> The location uri.</param>
        private void SetStandardHeaders(IConnectionData connectionData, IHttpResponseHeaders responseHeaders,
            Uri locationUri)
        {
            // OriginalString keeps the URI text exactly as it was built or parsed, so a relative
            // path such as "/hub/" stays relative in Location.
            responseHeaders["Location"] = locationUri.OriginalString;
            // Redirects carry no body. A length of 0 lets the client finish reading the response
            // without waiting for the connection to close.
            responseHeaders["Content-Length"] = "0";

            responseHeaders.SetOrdinaryResponseHeaders(connectionData, _connectionDataValidator);
        }
    }
}
