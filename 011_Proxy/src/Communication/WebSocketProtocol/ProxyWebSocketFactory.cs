/*
 * Turns a client's WebSocket request into a relayed socket pair between the client side and the
 * engine side. AcceptNextWebSocket marks the connection as streaming and forwards the handshake
 * through the HTTP channel handler. On success, both sockets from the connection's scope get
 * activity and trace hooks and are joined by the WebSocket connector, with an authentication frame
 * for the client. If forwarding fails, by callback or by throwing, the node choice is dropped and
 * the client gets a handshake plus one error notification, with onShutdown passed along. After the
 * sockets are joined, a failure on either side is logged and ends in closing the server socket.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using Garvovex.Sense.Common.Ioc.Attributes;
using Proxy.Communication.HttpChannel;
using Proxy.Core;
using Proxy.Core.Connection;
using Proxy.Settings;
using Proxy.Exceptions;
using Proxy.Util;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using Garvovex.Sense.Logging;

namespace Proxy.Communication.WebSocketProtocol
{
    [IoCSingleton]
    public class ProxyWebSocketFactory : IProxyWebSocketFactory
    {
        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;

        private readonly IQSLog _auditLog;
        private readonly IProxyConfiguration _config;
        private readonly IHttpChannelHandler _httpHandler;
        private readonly IQSLog _systemLog;
        private readonly IWebSocketConnector _webSocketConnector;

        public ProxyWebSocketFactory(
            IQSLogManager logManager,
            IHttpChannelHandler httpHandler,
            IWebSocketConnector webSocketConnector,
            IProxyConfiguration config)
        {
            if (logManager == null) throw new ArgumentNullException("logManager");
            if (httpHandler == null) throw new ArgumentNullException("httpHandler");
            if (webSocketConnector == null) throw new ArgumentNullException("webSocketConnector");
            if (config == null) throw new ArgumentNullException("config");

            _httpHandler = httpHandler;
            _webSocketConnector = webSocketConnector;
            _config = config;

            _systemLog = logManager.GetLogger(Facility.System, _declaringType);
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
        }

        public void AcceptNextWebSocket(IConnectionData connectionData, Action onShutdown)
        {
            if (connectionData == null) throw new ArgumentNullException("connectionData");

            // The state changes before forwarding starts, so it is already Streaming when the
            // success path or an error path runs.
            connectionData.State = ConnectionState.Streaming;
            _auditLog.DebugFormat(new AuditLogData(connectionData), "Connection {0} has been transferred to a streaming state", connectionData.ConnectionId);
            WssConnected(connectionData, onShutdown);
        }

        /// <summary>
        /// Also serves as the fallback for every failure that happens before the two sockets are
        /// joined.
        /// </summary>
        public void AcceptWebSocketAndSendSingleMessage(IConnectionData connectionData, ClientMessage message, Action onShutdown)
        {
            if (connectionData == null) throw new ArgumentNullException("connectionData");

            connectionData.State = ConnectionState.Streaming;
            _auditLog.DebugFormat(new AuditLogData(connectionData), "Connection {0} has been transferred to a streaming state to send a single error message", connectionData.ConnectionId);

            // The frontend socket is resolved from the connection's own scope; no backend socket
            // is used on this path, so the client gets only the handshake response and one
            // message.
            var clientSocket = connectionData.ContainingScope.Resolve<IFrontendWebSocket>();
            // If the handshake response fails, its exception is dropped and onShutdown is called
            // without sending the message.
            clientSocket.SendHandshakeResponse(
                connectionData.Request.Headers,
                () =>
                {
                    // The notification goes out only after the handshake response; onShutdown is
                    // handed to SendClientMessage instead of being called here.
                    clientSocket.SendClientMessage(message, onShutdown);
                },
                exception => onShutdown());
        }

        private void WssConnected(IConnectionData connectionData, Action onShutdown)
        {
            // Two failure paths lead to the same cleanup: errors reported through ForwardRequest's
            // callback are handled inline, and exceptions thrown by the call itself go to
            // HandleNewClientFromRequestException.
            try
            {
                _httpHandler.ForwardRequest(connectionData,
                    () => { WrapAndConnectStreams(connectionData, onShutdown); },
                    exception =>
                    {
                        _systemLog.Error(new QpsLogData(connectionData), "Error while forwarding websocket handshake: ", exception);
                        // Drops the engine node choice made for this connection before the client
                        // is notified.
                        connectionData.VirtualProxy.EngineLoadBalancingHandler.RemoveNodeChoice(connectionData, false);

                        // Reuses the single-message path; an error from the forwarding callback
                        // always becomes a service-failed notification, never the not-available
                        // one.
                        AcceptWebSocketAndSendSingleMessage(connectionData, CreateServiceFailedNotification(connectionData), onShutdown);
                    });
            }
            catch (Exception exception)
            {
                HandleNewClientFromRequestException(connectionData, exception, onShutdown);
            }
        }

        private void HandleNewClientFromRequestException(IConnectionData connectionData, Exception exception, Action onShutdown)
        {
            connectionData.VirtualProxy.EngineLoadBalancingHandler.RemoveNodeChoice(connectionData, false);
            // Load-balancing exceptions get the not-available notification and no audit entry,
            // while every other exception is audited and answered with the failed notification.
            // For example, on a Qvsessionlogout route the first gives LogoutSessionNotAvailable
            // and the second LogoutSession.
            if (exception is LoadBalancingHandlerException)
            {
                AcceptWebSocketAndSendSingleMessage(connectionData, CreateServiceNotAvailableNotification(connectionData), onShutdown);
                return;
            }
            _auditLog.Error(new AuditLogData(connectionData), "Creating connection to Engine when opening websocket", exception);
            AcceptWebSocketAndSendSingleMessage(connectionData, CreateServiceFailedNotification(connectionData), onShutdown);
        }

        private void WrapAndConnectStreams(IConnectionData connectionData, Action onShutdown)
        {
            // The manager, resolved from the connection scope, supplies both sockets of the pair
            // and later closes the server side.
            var webSocketManager = connectionData.ContainingScope.Resolve<IWebSocketManager>();

            var serverSocket = webSocketManager.BackendWebSocket;
            // Only the server socket gets the FrameSent hook that refreshes the session's
            // activity; both sockets then get the shared ping and trace hooks.
            FinalizeServerSocket(serverSocket, connectionData);

            var clientSocket = webSocketManager.FrontendWebSocket;
            Finalize(clientSocket, connectionData, "Client");

            ConnectWebSockets(connectionData, clientSocket, serverSocket, webSocketManager, onShutdown);
        }

        private void ConnectWebSockets(IConnectionData connectionData, IFrontendWebSocket clientSocket,
            IBackendWebSocket serverSocket, IWebSocketManager webSocketManager, Action onShutdown)
        {
            var loginUri = connectionData.LoginUri;
            var logoutUri = connectionData.LogoutUri;
            var userDirectory = connectionData.Session.UserDirectory;
            var userId = connectionData.Session.UserId;
            var doCount = false;

            // Without a target node or a load-balancing node, the node id falls back to Guid.Empty
            // instead of throwing.
            var authenticationInformation = new ClientAuthenticationInformation(loginUri, logoutUri, null, userDirectory, userId, doCount, connectionData.TargetNode?.LoadBalancingNode?.NodeId ?? Guid.Empty);
            // The authentication info is serialized to JSON and wrapped in a Text frame.
            // ConnectBoth takes it as ws1ConnectMessage, so it is sent to the client socket just
            // before the first frame read from the server is forwarded.
            var connectMessage = new Frame(WebSocketOpcode.Text, false, authenticationInformation.JsonBytes, null);
            // The first error callback handles client-side failures and the second handles
            // server-side ones; both end by closing the server socket, the client case with a null
            // notification.
            _webSocketConnector.ConnectBoth(clientSocket, serverSocket,
                exception =>
                {
                    // Logging is skipped when the connection has no target, but the server socket
                    // is still closed below.
                    if (connectionData.Target != null)
                    {
                        // If neither a close frame was received nor one sent, the socket broke and
                        // this is logged as info. If exactly one of the two happened, the close
                        // was unclean and is logged at debug. If both happened, the close was
                        // normal and nothing is logged.
                        if (!(clientSocket.CloseReceived || clientSocket.CloseSent))
                        {
                            _auditLog.InfoFormat(new AuditLogData(connectionData),
                                "Client web socket {0} <-> {1} has failed for app: {2}",
                                clientSocket.LocalEndPoint, clientSocket.RemoteEndPoint,
                                connectionData.AppName());
                        }
                        else if (!(clientSocket.CloseReceived && clientSocket.CloseSent))
                        {
                            _auditLog.DebugFormat(new AuditLogData(connectionData),
                                "Unclean close by client web socket {0} <-> {1} for app: {2}",
                                clientSocket.LocalEndPoint, clientSocket.RemoteEndPoint,
                                connectionData.AppName());
                        }
                    }
                    webSocketManager.CloseServerSocket(null, onShutdown);
                },
                exception
                    => HandleConnectWebSocketsException(connectionData, serverSocket, webSocketManager, onShutdown),
                connectMessage);
        }

        private void HandleConnectWebSocketsException(IConnectionData connectionData, IBackendWebSocket serverSocket,
            IWebSocketManager webSocketManager, Action onShutdown)
        {
            if (connectionData.Target != null)
            {
                // This is the same three-way close check as on the client side, except that a
                // broken server socket is logged as a warning.
                if (!(serverSocket.CloseReceived || serverSocket.CloseSent))
                {
                    _auditLog.WarnFormat(new AuditLogData(connectionData),
                        "Server web socket {0} <-> {1} has failed for app: {2}", serverSocket.LocalEndPoint,
                        serverSocket.RemoteEndPoint,
                        connectionData.AppName());
                }
                else if (!(serverSocket.CloseReceived && serverSocket.CloseSent))
                {
                    _auditLog.DebugFormat(new AuditLogData(connectionData),
                        "Unclean close by server web socket {0} <-> {1} for app: {2}", serverSocket.LocalEndPoint,
                        serverSocket.RemoteEndPoint,
                        connectionData.AppName());
                }
            }
            // Passes CloseServerSocket a service-failed notification with explanatory text,
            // whereas a client-side failure passes null.
            webSocketManager.CloseServerSocket(CreateServiceFailedNotification(connectionData,
                "Connection to Garvovex service failed, shutting down"), onShutdown);
        }

        private void FinalizeServerSocket(IProxyWebSocket serverSocket, IConnectionData connectionData)
        {
            serverSocket.FrameSent += (s, ea) =>
            {
                // Pong frames are skipped, so keep-alive replies alone do not refresh the
                // session's last-activity time.
                if (((WebSocketEventArgs)ea).Frame.Opcode == WebSocketOpcode.Pong) return;
                UpdateActivityTimeStamp(connectionData);
            };
            Finalize(serverSocket, connectionData, "Server");
        }

        private void Finalize(IProxyWebSocket webSocket, IConnectionData connectionData, string origin)
        {
            // With a positive ping interval, every frame read refreshes the socket's own
            // last-activity time; with zero or a negative interval, this hook is not added.
            if (QPSMain.WebSocketPingInterval > 0)
            {
                webSocket.FrameRead += (s, ea) => webSocket.UpdateLastActivity();
            }

            // The tracing hooks are added only when UseWsTrace is on, and the setting is read once
            // per socket, when the sockets are connected.
            if (!_config.ProxySettings.ProxyService.Settings.UseWsTrace)
                return;

            webSocket.AboutToSendFrame += (s, ea) => TraceWebSocketFrame(connectionData, origin, webSocket, "send", s, ea);

            webSocket.FrameRead += (s, ea) => TraceWebSocketFrame(connectionData, origin, webSocket, "read", s, ea);
        }

        private void UpdateActivityTimeStamp(IConnectionData connectionData)
        {
            // If no meta session is found, the null result skips the update.
            connectionData.VirtualProxy.SessionClient.GetMetaSession(connectionData.Session.SessionId)?.UpdateLastActivity();
        }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "sender")]
        private void TraceWebSocketFrame(IConnectionData connectionData, string origin, IWebSocket webSocket, string action,
            object sender, EventArgs ea)
        {
            var eventArgs = ea as WebSocketEventArgs;
            // Events that carry other EventArgs types are ignored rather than traced.
            if (eventArgs == null) return;

            _auditLog.InfoFormat(new AuditLogData(connectionData), CultureInfo.InvariantCulture, "{0} {1} <-> {2} ({3}): {4}",
                origin, webSocket.LocalEndPoint, webSocket.RemoteEndPoint, action,
                eventArgs.Frame.TraceString(false, true));
        }

        /// <summary>
        /// Chooses the client method for a service-not-available error from the route type. Both
        /// Qvajaxzfc routes and both Resourcesajax routes map to LoadEngineNotAvailable, the logout
        /// and identity routes map to their own methods, and any other route maps to Unknown. The
        /// severity is always Error.
        /// </summary>
        private static ClientNotification CreateServiceNotAvailableNotification(IConnectionData connectionData, string optionalMessage = "")
        {
            ClientMessageMethod method;
            switch (connectionData.Request.RouteType)
            {
                case ProxyRouteType.Qvajaxzfc:
                case ProxyRouteType.Qvajaxzfc3:
                case ProxyRouteType.Resourcesajax:
                case ProxyRouteType.Resourcesajax3:
                    method = ClientMessageMethod.LoadEngineNotAvailable;
                    break;
                case ProxyRouteType.Qvsessionlogout:
                    method = ClientMessageMethod.LogoutSessionNotAvailable;
                    break;
                case ProxyRouteType.Identity:
                    method = ClientMessageMethod.IdentityChangeNotAvailable;
                    break;
                default:
                    method = ClientMessageMethod.Unknown;
                    break;
            }
            return new ClientNotification(method: method, message: optionalMessage, severity: ClientNotificationSeverity.Error);
        }

        /// <summary>
        /// Uses the same route mapping as the not-available case but to the failed methods; for
        /// example, a Resourcesajax3 request gets LoadEngineFailed.
        /// </summary>
        private static ClientNotification CreateServiceFailedNotification(IConnectionData connectionData, string optionalMessage = "")
        {
            ClientMessageMethod method;
            switch (connectionData.Request.RouteType)
            {
                case ProxyRouteType.Qvajaxzfc:
                case ProxyRouteType.Qvajaxzfc3:
                case ProxyRouteType.Resourcesajax:
                case ProxyRouteType.Resourcesajax3:
                    method = ClientMessageMethod.LoadEngineFailed;
                    break;
                case ProxyRouteType.Qvsessionlogout:
                    method = ClientMessageMethod.LogoutSession;
                    break;
                case ProxyRouteType.Identity:
                    method = ClientMessageMethod.IdentityChangeFailed;
                    break;
                default:
                    method = ClientMessageMethod.Unknown;
                    break;
            }
            return new ClientNotification(method: method, message: optionalMessage, severity: ClientNotificationSeverity.Error);
        }
    }
}
