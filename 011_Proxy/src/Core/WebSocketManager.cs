/*
 * Manages one proxied web socket session and accepts incoming client connections. On construction,
 * WebSocketManager binds a frontend and a backend socket to a meta session and writes an audit
 * entry; it pings the frontend when both sides are idle, and on dispose it closes both sockets in
 * order and writes a close entry. RequestListener runs a TCP listener that prepares one pending
 * connection at a time. Each pending connection gets its own lifetime scope, and its accept-next
 * callback starts the following accept, so accepts chain until Stop sets the stop flag.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Proxy.Communication.Http;
using Proxy.Communication.WebSocketProtocol;
using Proxy.Core.Connection;
using Proxy.Domain.Model;
using Proxy.Ioc;
using Proxy.SessionEstablishment.Session;
using Proxy.Settings;
using Proxy.Util;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Common.Timers;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using Garvovex.Sense.Logging;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Extensions;

namespace Proxy.Core
{
    [IoCInstancePerLifetime]
    public sealed class WebSocketManager : IWebSocketManager, IDisposable
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        /// <summary>
        /// Notification sent to the client when Dispose closes the session.
        /// </summary>
        private static readonly ClientNotification _defaultFinalNotification = new ClientNotification(ClientMessageMethod.OpeningSessionError, 
            "Session closed by server", ClientNotificationSeverity.Error);
        private readonly Func<WrappedTimerParameters, IWrappedTimer> _timerFactory;
        private readonly IQSLog _systemLog;
        private readonly DisposeLock _disposeLock;
        private readonly IMetaSession _metaSession;
        private readonly IQSLog _auditActivityLog;
        /// <summary>
        /// Query-string markers for data load editor and data model viewer requests, which are kept
        /// out of the audit entries.
        /// </summary>
        private const string FILTER_DATA_MODELVIEWER_REQUEST = "datamodelviewer";
        private const string FILTER_DATA_LOAD_EDITOR = "dataloadeditor";
        private readonly ITraceLogger<TraceLogFacility> _traceLogger;

        /// <summary>
        /// Argument checks run before any side effect. After that, the manager registers itself
        /// with the meta session for the connection's session id, writes the open audit entry and
        /// starts pinging, so a constructed instance is already live.
        /// </summary>
        public WebSocketManager(IQSLogManager logManager, IBackendWebSocket backendWebSocket,
            IFrontendWebSocket frontendWebSocket, IConnectionData connectionData,
            Func<WrappedTimerParameters, IWrappedTimer> timerFactory, ITraceLogger<TraceLogFacility> traceLogger)
        {
            if (logManager == null) throw new ArgumentNullException("logManager");
            if (backendWebSocket == null) throw new ArgumentNullException("backendWebSocket");
            if (frontendWebSocket == null) throw new ArgumentNullException("frontendWebSocket");
            if (connectionData == null) throw new ArgumentNullException("connectionData");
            if (timerFactory == null) throw new ArgumentNullException("timerFactory");
            if (traceLogger == null) throw new ArgumentNullException("traceLogger");

            _timerFactory = timerFactory;
            ConnectionData = connectionData;
            BackendWebSocket = backendWebSocket;
            FrontendWebSocket = frontendWebSocket;
            _systemLog = logManager.GetLogger(Facility.System, _declaringType);
            _auditActivityLog = logManager.GetLogger(Facility.AuditActivity, _declaringType);
            _traceLogger = traceLogger;

            _disposeLock = new DisposeLock();

            _metaSession = connectionData.VirtualProxy
                .SessionClient
                .GetMetaSession(connectionData.Session.SessionId);
            _metaSession.Register(this);
            LogOpenConnection();
            StartPingTimer();
        }

        public void Dispose()
        {
            // Returns early when the dispose lock reports disposed. Otherwise it deregisters from
            // the meta session, closes both sockets with the default notification, and then writes
            // the close audit entry.
            if (_disposeLock.Disposed) return;

            _metaSession.Deregister(this);
            CloseServerSocket(_defaultFinalNotification);
            LogCloseConnection();
        }

        private void LogOpenConnection()
        {
            // Audit logging failures are swallowed, so they cannot abort construction.
            try
            {
                var metaSessionId = _metaSession.SessionId;
                var appId = GetAppId(ConnectionData);
                // An entry is written only for resource routes whose app id parses as a GUID and
                // whose query string has neither filter marker. Hub apps and missing targets yield
                // "0", which fails the GUID parse, so they are never logged.
                if (!string.IsNullOrEmpty(appId) && Guid.TryParse(appId, out var _) &&
                    ConnectionData.Request.RouteType == ProxyRouteType.Resource &&
                    ContainsOnlyAppName(ConnectionData.Request.QueryString.ToString()))
                    ProductionLogUtils.LogInfoToAuditActivityLog(_auditActivityLog, ConnectionData,
                        UseCase.BackendWebSocketOpen,
                        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Backend web socket connection Opened for session '{0}'. App id: '{1}'. UserAgent: '{2}'",
                            metaSessionId, appId,
                            ConnectionData.Request.UserAgent));
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Returns "0" when there is no target or the target is a hub app, and otherwise the app
        /// name from the connection data.
        /// </summary>
        private string GetAppId(IConnectionData connectionData)
        {
            return connectionData?.Target == null || connectionData.Target.IsHubApp
                ? // App Id is only relevant when loading an app
                "0"
                : connectionData.AppName();
        }

        private void LogCloseConnection()
        {
            var metaSessionId = _metaSession.SessionId;
            var appId = GetAppId(ConnectionData);
            // Uses the same conditions as the open entry plus a non-null meta session id; unlike
            // the open path, an exception here propagates to Dispose.
            if (!string.IsNullOrEmpty(appId) && Guid.TryParse(appId, out var _) &&
                ContainsOnlyAppName(ConnectionData.Request.QueryString.ToString()) && metaSessionId != null &&
                ConnectionData.Request.RouteType == ProxyRouteType.Resource)
                ProductionLogUtils.LogInfoToAuditActivityLog(_auditActivityLog, ConnectionData,
                        UseCase.BackendWebSocketClosed,
                        Format.AsInvariant($"Backend web socket connection Closed for session '{metaSessionId}'. App id: '{appId}'. UserAgent: '{ConnectionData.Request.UserAgent}'"));
        }

        /// <summary>
        /// Returns false for null and for any string containing either filter marker, using ordinal
        /// case-sensitive matching; for example, "?dataloadeditor=1" gives false and "?x=1" gives
        /// true.
        /// </summary>
        private static bool ContainsOnlyAppName(string s)
        {
            if (s != null)
            {
                if (s.Contains(FILTER_DATA_LOAD_EDITOR) || s.Contains(FILTER_DATA_MODELVIEWER_REQUEST)) return false;
                return true;
            }

            return false;
        }

        public override string ToString()
        {
            return $"BackendWebSocket with session {_metaSession.SessionId}";
        }

        public IBackendWebSocket BackendWebSocket { get; }
        public IFrontendWebSocket FrontendWebSocket { get; }

        /// <summary>
        /// True only for resource routes that are not anonymous. A resource route with no access
        /// type result counts as requiring a license, and every other route type returns false.
        /// </summary>
        public bool LicenseAccessRequired
        {
            get
            {
                if (ConnectionData.Request.RouteType == ProxyRouteType.Resource)
                {
                    var connectionDataAccessTypeResult = ConnectionData.AccessTypeResult;
                    return connectionDataAccessTypeResult == null || connectionDataAccessTypeResult.AccessType != AccessTypeEnum.Anonymous;
                }

                return false;
            }
        }

        public IConnectionData ConnectionData { get; }

        /// <summary>
        /// The frontend gets the notification first. Only when that send-and-close completes is a
        /// normal closure sent to the backend, followed by the optional callback.
        /// </summary>
        public void CloseServerSocket(ClientNotification notification, Action onSocketClosed = null)
        {
            var metaSessionId = _metaSession.SessionId;
            _systemLog.DebugFormat(new LogData(metaSessionId),
                "Closing server websocket for session: <{0}>", metaSessionId);
            FrontendWebSocket.SendClientMessageAndClose(notification, () =>
            {
                BackendWebSocket.SendClose(WebSocketCloseCode.NormalClosure);
                onSocketClosed?.Invoke();
            });
        }

        private void StartPingTimer()
        {
            // A configured interval of zero or less disables pinging entirely.
            if (QPSMain.WebSocketPingInterval <= 0) { return; }
            var pingInterval = TimeSpan.FromSeconds(QPSMain.WebSocketPingInterval);

            // Both timer delays are set to the ping interval.
            _timerFactory(new WrappedTimerParameters(pingInterval, pingInterval, () => SendWebSocketPing(pingInterval)));
        }

        private void SendWebSocketPing(TimeSpan pingInterval)
        {
            try
            {
                var now = DateTime.UtcNow;
                _traceLogger.InfoFormat(_systemLog, TraceLogFacility.WebSocketPing, "Ping timer({0}) FrontEnd:{1} BackEnd:{2}", 
                    pingInterval, now - FrontendWebSocket?.LastActivity, now - BackendWebSocket?.LastActivity);
                // A ping is sent only when both sockets have been idle longer than the interval;
                // with a 30 s interval, a frontend idle for 40 s and a backend idle for 10 s,
                // nothing is sent. If either socket is null, the lifted comparison is false, so no
                // ping goes out.
                if (now - FrontendWebSocket?.LastActivity > pingInterval && now - BackendWebSocket?.LastActivity > pingInterval)
                {
                    _traceLogger.Info(_systemLog, TraceLogFacility.WebSocketPing, "Sending ping");
                    // The ping frame goes only to the frontend; success and failure of the send
                    // are reported through the trace logger rather than thrown.
                    this.FrontendWebSocket?.Send(new Frame(WebSocketOpcode.Ping, false, null, null), () =>
                    {
                        _traceLogger.Info(_systemLog, TraceLogFacility.WebSocketPing, "Ping sent successfully");
                    }, ex =>
                    {
                        _traceLogger.Error(_systemLog, TraceLogFacility.WebSocketPing, "Error sending ping", ex);
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and not rethrown, so it does not escape the timer
                // callback.
                _traceLogger.Error(_systemLog, TraceLogFacility.WebSocketPing, "Error in SendWebSocketPing", ex);
            }
        }
    }

    /// <summary>
    ///     Listen to requests from a ssl or non-ssl connection
    /// </summary>
    public class RequestListener : IRequestListener
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        private readonly IQSLog _auditLog;
        private readonly IHttpResponder _httpResponder;
        private readonly IProxyConfiguration _proxyConfiguration;
        private readonly System.Net.Sockets.TcpListener _listener;
        private readonly int _port;
        private readonly ITraceLogger<TraceLogFacility> _traceLogger;
        private readonly IScopedFactory _scopedFactory;
        private readonly bool _secure;
        private readonly IQSLog _systemLog;
        private readonly IQSLog _serviceLog;
        /// <summary>
        /// Volatile, so accept callbacks on other threads see a stop request from Stop without
        /// locking.
        /// </summary>
        private volatile bool _shouldStop;

        public RequestListener(IQSLogManager logManager, ITraceLogger<TraceLogFacility> traceLogger, IProxyConfiguration configuration,
            IVirtualProxyRepository vpRepository,
            IScopedFactory scopedFactory, Garvovex.Sense.Communication.Security.ICertSetup certSetup, IHttpResponder httpResponder, System.Net.IPAddress address, IProxyConfiguration proxyConfiguration,
            int port, bool secure)
        {
            if (logManager == null) throw new ArgumentNullException("logManager");
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (vpRepository == null) throw new ArgumentNullException("vpRepository");
            if (scopedFactory == null) throw new ArgumentNullException("scopedFactory");
            if (certSetup == null) throw new ArgumentNullException("certSetup");
            if (httpResponder == null) throw new ArgumentNullException("httpResponder");
            if (address == null) throw new ArgumentNullException("address");
            if (proxyConfiguration == null) throw new ArgumentNullException("proxyConfiguration");

            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
            _systemLog = logManager.GetLogger(Facility.System, _declaringType);
            _serviceLog = logManager.GetLogger(Facility.ServiceActivity, _declaringType);
            _traceLogger = traceLogger;

            _scopedFactory = scopedFactory;
            _httpResponder = httpResponder;
            _proxyConfiguration = proxyConfiguration;
            _port = port;
            _secure = secure;

            // For secure listeners, the certificate from the configuration argument is installed
            // for the port before the listener is created.
            if (secure) certSetup.InstallExternalSSLIfNotPresent(_port, configuration.ProxySettings.SslBrowserCert);

            _listener = new System.Net.Sockets.TcpListener(address, _port);
            // When the global setting is on, the socket is put in dual mode so that one IPv6
            // socket also accepts IPv4 clients.
            if (QPSMain.DualMode)
            {
                _listener.Server.DualMode = true;
            }
        }

        public void Start()
        {
            // Resetting the flag lets a stopped listener be started again.
            _shouldStop = false;
            string logMessage = null;
            try
            {
                _listener.Start();
                logMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Started '{0}' listener at port '{1}'", _secure ? "ssl" : "non-ssl", _port);
                _systemLog.Info(logMessage);
                ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.RequestListenerStart, logMessage);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // A port that cannot be bound is logged, and Start returns without beginning the
                // accept chain; exceptions from starting that are not socket exceptions propagate.
                var logError = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Proxy will not be listening to port '{0}' (most likely bound by another process)",
                    _port);
                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.RequestListenerStart, logError,
                    ex.HResult, ex.Message);
                _systemLog.Error(logError, ex);
                return;
            }

            // Starts the accept chain; the accept-next callback of each pending connection starts
            // the next one.
            AcceptNextClientAsync();
        }

        public void Stop()
        {
            string logMessage = null;
            try
            {
                // The flag is set before the listener stops, so callbacks triggered by the stop do
                // not start another accept.
                _shouldStop = true;
                _listener.Stop();
                logMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Stopped '{0}' listener on port '{1}'", _secure ? "ssl" : "non-ssl", _port);
                _systemLog.Info(logMessage);
                ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.RequestListenerStop, logMessage);
            }
            catch (Exception ex)
            {
                var logError = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Error when trying to stop listener on port '{0}'", _port);
                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.RequestListenerStop, logError,
                    ex.HResult, ex.Message);
                _systemLog.Error(logError, ex);
            }
        }

        /// <summary>
        /// Each call prepares exactly one pending connection: a new lifetime scope from the current
        /// settings, connection data resolved in that scope for this listener's secure flag, and
        /// the callbacks handed to the stream factory.
        /// </summary>
        private void AcceptNextClientAsync()
        {
            if (_shouldStop) return;

            var connectionScope = _proxyConfiguration.CurrentSettingsScope.BeginLifetimeScope();
            var pendingConnection = _scopedFactory.Resolve<Func<bool, IConnectionData>>(connectionScope)
                .Invoke(_secure);

            var connectionId = pendingConnection.ConnectionId;

            // Trace helper that tags every handshake message with this pending connection's id.
            void progressLogger(string loc, string message) => _traceLogger.InfoFormat(_systemLog, TraceLogFacility.ConnectionHandshake, "[{0}] [{1}] {2}", 
                connectionId, loc, message);
            
            // A countdown of one acts as a one-shot guard: once signalled, later calls to
            // acceptNextClient for this pending connection return without starting another accept.
            var acceptNextClientEvent = new System.Threading.CountdownEvent(1);

            Action acceptNextClient = () => { 

            try {
                if (_shouldStop) return;
                if (acceptNextClientEvent.IsSet) return;

                acceptNextClientEvent.Signal();

                progressLogger("RequestListener.AcceptNextClient", "Accepting next client.");

                // Starts the accept for the next client in a fresh scope; the stop flag checked
                // above ends the chain after Stop.
                AcceptNextClientAsync();

            } catch (Exception e) {

                // Failures while starting the next accept are logged and swallowed, so they do not
                // reach whoever invoked the callback.
                _systemLog.Error(new Proxy.Util.QpsLogData(pendingConnection),
                    $"FATAL: Unrealistic {e.GetType()} occurred in {nameof(AcceptNextClientAsync)}", e);
            }
            };

            // Shared failure path: disposed objects and IO errors are logged at debug level,
            // anything else is logged as a warning and written to the service log, and in every
            // case the pending connection is disposed.
            Action<Exception> cleanUpException = (exception) => {
                switch (exception)
                {
                    case ObjectDisposedException disposedException:
                        _systemLog.Debug(new Proxy.Util.QpsLogData(pendingConnection),
                            "Exception when accepting client, the object " + disposedException.ObjectName +
                            " was disposed, likely due to a proxy restart", disposedException);
                        break;
                    case System.IO.IOException _:
                        _systemLog.Debug(new Proxy.Util.QpsLogData(pendingConnection),
                            "IOException when accepting client, disposing connection attempt", exception);
                        break;
                    default:
                        _systemLog.Warn(new Proxy.Util.QpsLogData(pendingConnection),
                            "Unanticipated " + exception.GetType() + " occurred accepting client, disposing connection attempt",
                            exception);
                        var logError = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Error when accepting client connection: '{0}'", exception.Message);
                        ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null,
                            UseCase.BackendWebSocketOpen, logError, exception.HResult, exception.Message);
                        break;
                }
                pendingConnection.Dispose();
            };

            // The stream factory receives the accept-next callback, a success callback with the
            // negotiated stream, a handshake-error callback, a completion-error callback and the
            // trace helper.
            pendingConnection.AsyncStreamFactory.AcceptStreamFromClient(_listener,
                _proxyConfiguration.ProxySettings.SslBrowserCert.MicrosoftCertificate,
                pendingConnection,
                acceptNextClient,
                stream => {
                    progressLogger("RequestListener.AcceptNextClient", "Handshake complete");

                    // The stream is attached before the request handler runs, and the handler is
                    // resolved from the same connection scope.
                    pendingConnection.ClientStream = stream;
                    _scopedFactory.Resolve<IRequestHandler>(connectionScope).HandleIncomingConnection(
                        pendingConnection, exception =>
                        {
                            // IO, request handler and general communication exceptions are
                            // expected and are logged only when debug is enabled; other types are
                            // logged as warnings.
                            switch (exception)
                            {
                                case System.IO.IOException _:
                                case Proxy.Exceptions.RequestHandlerException _:
                                case Garvovex.Sense.Communication.Communication.GeneralCommunicationException _:
                                    if (_auditLog.IsDebugEnabled)
                                        _auditLog.Debug(new Proxy.Util.AuditLogData(pendingConnection),
                                            "Anticipated exception occurred for connection" +
                                            (exception.InnerException != null
                                                ? ", inner exception " + exception.InnerException.GetType()
                                                : string.Empty),
                                            exception);
                                    break;
                                default:
                                    _auditLog.Warn(new Proxy.Util.AuditLogData(pendingConnection),
                                        "Unanticipated " + exception.GetType() + " occurred for connection", exception);
                                    break;
                            }

                            // An error response is sent, and the connection is disposed whether
                            // that send succeeds or fails.
                            _httpResponder.SendErrorResponse(pendingConnection, exception,
                                pendingConnection.Dispose,
                                ex => pendingConnection.Dispose(), _proxyConfiguration.ProxySettings.ProxyService.Settings.ErrorPageTemplate);
                        });
                }, exception =>
                {
                    // After a handshake error the next accept is still triggered before cleanup,
                    // so one failing client does not halt the listener; the guard makes this a
                    // no-op if it already ran.
                    if (!_shouldStop) progressLogger("RequestListener.AcceptNextClient", "Handshake error");
                    acceptNextClient();
                    cleanUpException(exception);
                }, exception =>
                {
                    // Completion errors only clean up and do not trigger another accept from here.
                    progressLogger("RequestListener.AcceptNextClient", "Completion error");
                    cleanUpException(exception);
                }, progressLogger);
        }
    }
}
