/*
 * Decides how a proxied request reaches a back-end node once a session exists. OpenCommunication
 * branches on the request's route type. Service routes pick a repository through the engine load
 * balancer. Engine, printing and SSO routes pick a node, and engine routes settle license access
 * first. Once a target is chosen, EstablishCommunication branches again on request type: it
 * forwards HTTP, accepts a WebSocket or sends a 301 redirect. Results arrive through the
 * onComplete and onError callbacks; failures may also show up as a Critical WebSocket notification
 * or a 403 response.
 */
using System;
using System.Globalization;
using Proxy.Communication.Http;
using Proxy.Communication.HttpChannel;
using Proxy.Communication.WebSocketProtocol;
using Proxy.Core;
using Proxy.Core.Connection;
using Proxy.Domain.Model;
using Proxy.Exceptions;
using Proxy.Localization;
using Proxy.Settings;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.Logging;

namespace Proxy.SessionEstablishment
{
    /// <summary>
    /// All per-request state travels in the connection data and callbacks passed to each call; the
    /// fields only hold collaborators set once in the constructor.
    /// </summary>
    public class CommunicationHandler : ICommunicationHandler
    {
        private readonly ILicenseAccessRequester _accessRequester;

        private readonly IHttpChannelHandler _httpChannelHandler;
        private readonly IHttpResponder _httpResponder;
        private readonly IProxyWebSocketFactory _proxyWebSocketFactory;
        private readonly IRedirectionHandler _redirectionHandler;

        /// <summary>
        /// Throws ArgumentNullException naming the first null argument, checked in parameter order,
        /// before any field is assigned.
        /// </summary>
        public CommunicationHandler(IProxyWebSocketFactory proxyWebSocketFactory,
            IHttpChannelHandler httpChannelHandler, IRedirectionHandler redirectionHandler,
            ILicenseAccessRequester accessRequester, IHttpResponder httpResponder, IProxyEnvironment environment,
            IQSLogManager logManager)
        {
            if (proxyWebSocketFactory == null)
            {
                throw new ArgumentNullException("proxyWebSocketFactory");
            }
            if (httpChannelHandler == null)
            {
                throw new ArgumentNullException("httpChannelHandler");
            }
            if (redirectionHandler == null)
            {
                throw new ArgumentNullException("redirectionHandler");
            }
            if (accessRequester == null)
            {
                throw new ArgumentNullException("accessRequester");
            }
            if (httpResponder == null)
            {
                throw new ArgumentNullException("httpResponder");
            }
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }
            if (logManager == null)
            {
                throw new ArgumentNullException("logManager");
            }

            _proxyWebSocketFactory = proxyWebSocketFactory;
            _httpChannelHandler = httpChannelHandler;
            _redirectionHandler = redirectionHandler;
            _accessRequester = accessRequester;
            _httpResponder = httpResponder;
        }


        public void OpenCommunication(IConnectionData connectionData, Action onComplete,
            Action<Exception> onError)
        {
            // connectionData is dereferenced in every branch below, so null is rejected with an
            // exception rather than through onError.
            if (connectionData == null)
            {
                throw new ArgumentNullException("connectionData");
            }

            // Bundles the connection data with both callbacks so the load-balancing callbacks
            // further down can reach them; the service branch does not use it and passes the raw
            // callbacks instead.
            AsyncHandler asyncHandler = new AsyncHandler(connectionData, onComplete, onError);

            switch (connectionData.Request.RouteType)
            {
                case ProxyRouteType.GlobalService:
                case ProxyRouteType.HubService:
                case ProxyRouteType.ResourcesService:
                case ProxyRouteType.QialikoService:
                case ProxyRouteType.FormDataService:
                case ProxyRouteType.DesktopService:
                    // Service routes skip every license check and go straight to repository
                    // choice.
                    MakeServiceChoice(connectionData, onComplete, onError);
                    break;
                case ProxyRouteType.Engine:
                    // Shared by the direct request path and the user-access fallback. A grant
                    // stores the result and continues to node choice; a denial stores it and
                    // reports to the client.
                    Action<AccessTypeResult> onAccessGranted = result => AccessGranted(asyncHandler, result);
                    Action<AccessTypeResult, Func<string>> onAccessDenied = (result, lazyMsg) => AccessDenied(connectionData, result, lazyMsg, onComplete, onError);

                    // When this setting is true, the cached-result checks and the login-then-user
                    // sequence below are bypassed, and a single RequestAccess call decides.
                    if (QPSMain.DisableRequestLicenseAccessAtSessionStart)
                    {
                        _accessRequester.RequestAccess(
                            connectionData,
                            onAccessGranted,
                            onAccessDenied);

                        break;
                    }
                    // Reuses a result already on the connection. A granted ExternalLogin,
                    // NamedCals or LoginSAT result goes straight to node choice without asking the
                    // license requester again and without re-storing the result.
                    if (IsNamedAccessType(connectionData.AccessTypeResult))
                    {
                        MakeNodeChoice(asyncHandler, connectionData.VirtualProxy.EngineLoadBalancingHandler, ClientMessageMethod.LoginSuccessful);
                        break;
                    }
                    // A cached denial with code LoginAccessDenied or UserDSingleAccessType is
                    // answered at once. Other cached denials, and a null result, fall through to a
                    // fresh request.
                    if (LicenseAccessDenied(connectionData.AccessTypeResult))
                    {
                        AccessTypeResultCodeEnum resultCode = connectionData.AccessTypeResult.AccessTypeResultCode;
                        // The result code is copied to a local first, so the lazily built message
                        // formats the code seen here.
                        SendAccessDeniedToClient(connectionData, resultCode,
                            () =>
                                String.Format(CultureInfo.InvariantCulture, QPS.proxy_core_access_request_denied,
                                    resultCode),
                            onComplete,
                            onError
                            );
                        break;
                    }

                    // Login access is tried first. If it is denied, its result and message are
                    // discarded and user access is requested instead, and only that denial reaches
                    // AccessDenied.
                    Action requestUserAccess = () =>
                    {
                        _accessRequester.RequestUserAccess(
                            connectionData,
                            onAccessGranted,
                            onAccessDenied);
                    };
                    _accessRequester.RequestLoginAccess(
                        connectionData,
                        onAccessGranted,
                        (_, __) => requestUserAccess());

                    break;
                case ProxyRouteType.Printing:
                    // Uses the printing balancer; if no node is found, WebSocket clients get a
                    // PrintingRequest notification rather than LoginSuccessful.
                    MakeNodeChoice(asyncHandler, connectionData.VirtualProxy.PrintingLoadBalancingHandler, ClientMessageMethod.PrintingRequest);
                    break;
                case ProxyRouteType.SsoLogin:
                    // The SsoLogin route balances over the engine handler, while the printing
                    // route uses the printing handler.
                    MakeNodeChoice(asyncHandler, connectionData.VirtualProxy.EngineLoadBalancingHandler, ClientMessageMethod.SsoLogin);
                    break;
                case ProxyRouteType.SsoAuthentication:
                    MakeNodeChoice(asyncHandler, connectionData.VirtualProxy.EngineLoadBalancingHandler, ClientMessageMethod.LoginSuccessful);
                    break;

                default:
                    // Thrown synchronously to the caller, not passed to onError; the message text
                    // is formatted only when read.
                    throw new CommunicationHandlerException(() =>
                        String.Format(CultureInfo.InvariantCulture,
                            QPS.proxy_sessionestablishment_cannot_handle_target_type,
                            connectionData.Request.RouteType));
            }
        }

        /// <summary>
        /// Stores the grant before choosing a node, so node choice and later steps see the new
        /// access result on the connection.
        /// </summary>
        private void AccessGranted(AsyncHandler asyncHandler, AccessTypeResult result)
        {
            IConnectionData connectionData = asyncHandler.ConnectionData;
            ProcessAccessTypeResult(connectionData, result);
            MakeNodeChoice(asyncHandler, connectionData.VirtualProxy.EngineLoadBalancingHandler, ClientMessageMethod.LoginSuccessful);
        }

        private void AccessDenied(IConnectionData connectionData, AccessTypeResult result, Func<string> lazyMsg,
            Action onComplete, Action<Exception> onError)
        {
            ProcessAccessTypeResult(connectionData, result);
            SendAccessDeniedToClient(connectionData, result.AccessTypeResultCode, lazyMsg, onComplete, onError);
        }


        /// <summary>
        /// Keeps the connection and the session's meta session in step. The result is written to
        /// the connection, then the meta session looked up by session id receives the same result.
        /// </summary>
        private static void ProcessAccessTypeResult(IConnectionData connectionData, AccessTypeResult result)
        {
            connectionData.AccessTypeResult = result;
            var metaSession = connectionData.VirtualProxy.SessionClient.GetMetaSession(connectionData.Session.SessionId);
            metaSession.ProcessAccessTypeResult(result);
        }

        /// <summary>
        /// A null result means nothing is cached, so this returns false and the caller goes on to
        /// request access.
        /// </summary>
        private static bool IsNamedAccessType(AccessTypeResult result)
        {
            return result != null
                && result.AccessGranted
                && (result.AccessType == AccessTypeEnum.ExternalLogin
                    || result.AccessType == AccessTypeEnum.NamedCals
                    || result.AccessType == AccessTypeEnum.LoginSAT);
        }

        /// <summary>
        /// Only these two codes count. For example, a cached NoCalAvailable denial returns false,
        /// so access is requested again.
        /// </summary>
        private static bool LicenseAccessDenied(AccessTypeResult result)
        {
            return result != null
                 && !result.AccessGranted
                 && (result.AccessTypeResultCode == AccessTypeResultCodeEnum.LoginAccessDenied
                         || result.AccessTypeResultCode == AccessTypeResultCodeEnum.UserDSingleAccessType);
        }

        /// <summary>
        /// Runs after a node or repository is chosen and switches on request type, not route type.
        /// The redirect branch passes a null target, so the 301 Location becomes the request's own
        /// URI.
        /// </summary>
        private void EstablishCommunication(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
        {
            switch (connectionData.Request.Type)
            {
                case ProxyRequestType.NewHttpRequestReturnResponse: // WebProxy => Engine
                    _httpChannelHandler.ForwardRequestReturnResponse(connectionData, onComplete, onError);
                    break;
                case ProxyRequestType.NewWebSocketRequest: // WebProxy => Engine
                    _proxyWebSocketFactory.AcceptNextWebSocket(connectionData, onComplete);
                    break;
                case ProxyRequestType.RedirectRequest: // WebProxy => Client
                    _redirectionHandler.SendPermanentRedirect(connectionData, onComplete, onError, null);
                    break;
                default:
                    throw new CommunicationHandlerException(() =>
                        String.Format(CultureInfo.InvariantCulture,
                            QPS.proxy_sessionestablishment_unknown_request_type_cannot_open_communication,
                            connectionData.Request.Type));
            }
        }


        /// <summary>
        /// The success callback passes on the connection data instance the balancer hands back, not
        /// the one passed in. Failures go to HandleLbhError together with the route's notification
        /// method.
        /// </summary>
        private void MakeNodeChoice(AsyncHandler asyncHandler, ILoadBalancingHandler loadBalancingHandler,
            ClientMessageMethod noServiceAvailableMethod)
        {
            IConnectionData connectionData = asyncHandler.ConnectionData;

            loadBalancingHandler.NodeChoice(
                connectionData,
                updatedConnectionData => EstablishCommunication(updatedConnectionData, asyncHandler.OnComplete,
                    asyncHandler.OnError),
                ex => HandleLbhError(asyncHandler, noServiceAvailableMethod, ex));
        }

        /// <summary>
        /// Only a LoadBalancingHandlerException on a WebSocket request becomes a Critical
        /// notification with an empty message. In that case the socket is accepted, the message
        /// sent and OnComplete called, so OnError does not fire. An HTTP request, or any other
        /// exception, goes to OnError unchanged.
        /// </summary>
        private void HandleLbhError(AsyncHandler asyncHandler, ClientMessageMethod noServiceAvailableMethod, Exception ex)
        {
            IConnectionData connectionData = asyncHandler.ConnectionData;

            if (ex is LoadBalancingHandlerException && connectionData.Request.IsWebSocket)
            {
                var notification = new ClientNotification(noServiceAvailableMethod, "",
                    ClientNotificationSeverity.Critical);

                _proxyWebSocketFactory.AcceptWebSocketAndSendSingleMessage(
                    connectionData,
                    notification,
                    asyncHandler.OnComplete);
                return;
            }

            asyncHandler.OnError(ex);
        }

        /// <summary>
        /// Unlike MakeNodeChoice, balancer errors go straight to onError, with no WebSocket
        /// notification.
        /// </summary>
        private void MakeServiceChoice(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
        {
            connectionData.VirtualProxy.EngineLoadBalancingHandler.RepositoryChoice(
                connectionData,
                updatedConnectionData => EstablishCommunication(updatedConnectionData, onComplete, onError), onError);
        }

        /// <summary>
        ///     Accept websocket and send 403 response w/ error message.
        /// </summary>
        /// <param name="connectionData"> The connection data</param>
        /// <param name="resultCode"> The AccessTypeResultCode</param>
        /// <param name="message"> The error message.</param>
        /// <param name="onComplete"> The on complete.Action to execute .</param>
        /// <param name="onError"> The on error.Action to execute. Receives an exception as param.</param>
        private void SendAccessDeniedToClient(IConnectionData connectionData,
            AccessTypeResultCodeEnum resultCode, Func<string> message, Action onComplete, Action<Exception> onError)
        {
            // Maps the license code to a client message method. NoCalAvailable becomes
            // NoCalSlotAvailable, the two login codes keep their names, and Unknown or any other
            // code falls back to AccessDenied.
            ClientMessageMethod method;
            switch (resultCode)
            {
                case AccessTypeResultCodeEnum.NoCalAvailable: method = ClientMessageMethod.NoCalSlotAvailable; break;
                case AccessTypeResultCodeEnum.LoginAccessDenied: method = ClientMessageMethod.LoginAccessDenied; break;
                case AccessTypeResultCodeEnum.UserDSingleAccessType: method = ClientMessageMethod.UserDSingleAccessType; break;
                case AccessTypeResultCodeEnum.Unknown:
                default: method = ClientMessageMethod.AccessDenied; break;
            }

            // The message function is invoked here for every request, even HTTP ones, which then
            // pass the same function on to the responder.
            var notification = new ClientNotification(method, message(),
                ClientNotificationSeverity.Critical);

            if (connectionData.Request.IsWebSocket)
            {
                _proxyWebSocketFactory.AcceptWebSocketAndSendSingleMessage(
                    connectionData,
                    notification,
                    onComplete);
                return;
            }
            // Non-WebSocket requests get HTTP 403 with the lazy message; the notification built
            // above is not sent on this path.
            _httpResponder.SendErrorResponse(connectionData, 403, message, onComplete, onError);
        }
    }
}
