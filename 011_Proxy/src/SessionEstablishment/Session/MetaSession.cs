/*
 * Tracks one proxy session across the engine web sockets registered to it, and handles inactivity
 * timeout, license access renewal and the notification sent when sockets close. Construction
 * counts the session as active, records the first activity and starts a timeout timer. Each
 * UpdateLastActivity refreshes the activity time and may ask the license requester for access.
 * When the timer fires, the callback either rearms it for the remaining time or, once the session
 * has expired, stores a shutdown notification and asks the session service to delete the session.
 * An interlocked flag keeps only one license request in flight, and its result is copied to every
 * socket that requires license access; on denial those sockets are closed. Dispose closes all
 * registered sockets with the stored notification and disposes the session scope.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;
using Proxy.Core;
using Proxy.Core.Connection;
using Proxy.Domain.Model;
using Proxy.Ioc;
using Proxy.Monitoring;
using Proxy.Settings;
using Proxy.Util;
using Garvovex.Sense.Common;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Common.Timers;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;
using SessionLogic;
using ProxyClientMessage = Garvovex.Sense.Communication.Communication.Proxy.ClientMessage;
using ProxyClientNotification = Garvovex.Sense.Communication.Communication.Proxy.ClientNotification;

namespace Proxy.SessionEstablishment.Session
{
    [IoCInstancePerLifetime]
    public sealed class MetaSession : IMetaSession
    {
        public MetaSession(MetaSessionData data,
                           IQSLogManager logManager,
                           IPerformanceInfo performanceInfo,
                           IDateTimeProvider dateTimeProvider,
                           ITreeLifetimeScope sessionScope,
                           Func<WrappedTimerParameters, IWrappedTimer> timerFactory,
                           ILicenseAccessRequester accessRequester)
        {
            if(logManager == null)
            {
                throw new ArgumentNullException(nameof(logManager));
            }

            _data = data ?? throw new ArgumentNullException(nameof(data));
            _performanceInfo = performanceInfo ?? throw new ArgumentNullException(nameof(performanceInfo));
            _dateTimeProvider = dateTimeProvider ?? throw new ArgumentNullException(nameof(dateTimeProvider));
            _sessionScope = sessionScope ?? throw new ArgumentNullException(nameof(sessionScope));
            _timerFactory = timerFactory ?? throw new ArgumentNullException(nameof(timerFactory));
            _accessRequester = accessRequester ?? throw new ArgumentNullException(nameof(accessRequester));
            _webSockets = new ConcurrentDictionary<IWebSocketManager, IConnectionData>();
            _disposeLock = new DisposeLock();

            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
            _systemLog = logManager.GetLogger(Facility.System, _declaringType);

            // Balanced by the decrement in Dispose.
            _performanceInfo.IncrementCounter(ProxyPerformanceCounter.ActiveSessions);

            // Runs before the timer starts so the first timeout check measures from construction.
            // The RequestAccess inside returns early here because no sockets are registered yet.
            UpdateLastActivity();
            // TimeToLive is read from the virtual proxy settings in minutes.
            StartSessionTimeoutTimer(TimeToLive);

            logManager.GetLogger(Facility.SaaS, _declaringType)?.Info(
                new AuditActivityLogData(Session.UserDirectory, Session.UserId, "Not available", SessionId, "0", "0", "0", Session.BaseUser.ToString(), string.Empty,
                                         GarvovexService.Proxy, $"/qps/sessionstart/{Session.UserId}", UseCase.SessionStart, 0, "Success"),
                $"Start session for user: '{Session.BaseUser}'".AsInvariant());

            // MinValue means no access has been granted yet, so the next activity with a licensed
            // socket registered triggers a request.
            AccessGrantedUntil = DateTime.MinValue;
            SetPendingAccessRequest(PendingAccessRequestState.False);
        }

        public void Dispose()
        {
            if(_disposeLock.Disposed)
            {
                return;
            }

            _performanceInfo.DecrementCounter(ProxyPerformanceCounter.ActiveSessions);

            // ConcurrentDictionary.Keys returns a snapshot, so sockets deregistered during the
            // loop do not disturb it.
            var webSockets = _webSockets.Keys;
            _auditLog.DebugFormat(new LogData(SessionId), "Closing all {0} engine websocket(s) connected to session <{1}>", webSockets.Count, SessionId);
            foreach(var webSocket in webSockets)
            {
                // Uses the notification set by SetFinalNotification or by the timeout callback,
                // and otherwise the generic server-close message.
                webSocket.CloseServerSocket(_finalNotification ?? _defaultFinalNotification);
            }
            _sessionScope.SafeDispose();
        }

        public void UpdateLastActivity()
        {
            LastActivity = Now;

            RequestAccess();
        }

        public DateTime LastActivity { get; private set; }
        public AccessTypeResult AccessTypeResult { get; private set; }
        /// <summary>
        /// Backed by an int so that Interlocked can update it atomically; 1 means a license request
        /// is in flight.
        /// </summary>
        public bool PendingAccessRequest => _pendingAccessRequest == (int)PendingAccessRequestState.True;
        public DateTime AccessGrantedUntil { get; private set; }

        /// <summary>
        /// A grant moves AccessGrantedUntil to now plus result.Duration. A denial leaves the window
        /// unchanged and only stores the result.
        /// </summary>
        public void ProcessAccessTypeResult(AccessTypeResult result)
        {
            if(result.AccessGranted)
            {
                SetAccessGrantedUntil(result.Duration);
            }

            AccessTypeResult = result;
        }

        public List<string> Capabilities { get; set; }

        /// <summary>
        /// Keyed by the socket instance. Adding the same key a second time returns false and logs a
        /// warning instead of replacing the stored connection data.
        /// </summary>
        public bool Register(IWebSocketManager webSocket)
        {
            if(!_webSockets.TryAdd(webSocket, webSocket.ConnectionData))
            {
                _auditLog.WarnFormat("Web socket {0} was already added to meta-session {1}", webSocket, SessionId);
                return false;
            }

            return true;
        }

        public bool Deregister(IWebSocketManager webSocket)
        {
            if(_webSockets.TryRemove(webSocket, out _))
            {
                return true;
            }

            _auditLog.WarnFormat("Web socket {0} was already removed from meta-session {1}", webSocket, SessionId);
            return false;
        }

        public void SetFinalNotification(ProxyClientNotification clientNotification)
        {
            // A second call logs a warning but still overwrites the stored notification.
            if(_finalNotification != null)
            {
                _auditLog.WarnFormat("Final notification was already set for session {0}; {1} was never added", SessionId, ((ProxyClientMessage)clientNotification).ToJson());
            }

            _finalNotification = clientNotification;
        }

        public string SessionId => Session.SessionId;

        private SessionData Session => _data.Session;
        private IVirtualProxy VirtualProxy => _data.VirtualProxy;

        private void StartSessionTimeoutTimer(TimeSpan timeout)
        {
            // The period of -1 ms is the infinite-timeout value, so each timer fires once. The
            // callback starts a new timer when the session is still active.
            _timerFactory.Invoke(new WrappedTimerParameters(timeout, TimeSpan.FromMilliseconds(-1), SessionTimeOutCallback, CancellationToken.None));
        }

        private void SessionTimeOutCallback()
        {
            // Example: with a 30-minute TTL, activity at 10:00 and the callback at 10:30, the
            // session expires. With activity at 10:20 instead, the timer is rearmed for the
            // remaining 20 minutes.
            var expireDate = LastActivity + TimeToLive;
            var now = Now;
            if(expireDate <= now)
            {
                _auditLog.DebugFormat(new AuditLogData(null, null, null, Session), "Timeout for session {0}; expire date {1}; virtual proxy {2}", SessionId, expireDate,
                    VirtualProxy.Settings == null ? "<invalid>" : VirtualProxy.Settings.Prefix);
                // Stored so that Dispose closes the sockets with a timeout shutdown message
                // instead of the default close message.
                _finalNotification = new ProxyClientNotification(ClientMessageMethod.ServerShutdown, "Session timed out due to inactivity",
                    ClientNotificationSeverity.Warning);

                // Deletion is asynchronous, and both the success and the failure callback only
                // log.
                VirtualProxy.SessionClient.DeleteSession(SessionId, new AsyncHandler<DeletedSession>(deletedSession =>
                {
                    _auditLog.InfoFormat(new AuditLogData(null, null, null, deletedSession.Session), "Session {0} has been deleted due to inactivity", deletedSession.Session.SessionId);
                }, ex =>
                {
                    _auditLog.Debug(new AuditLogData(null, null, null, Session), "Session id = " + SessionId + " should have been deleted due to inactivity, this was however not possible.", ex);
                }));
            }
            else
            {
                StartSessionTimeoutTimer(expireDate - now);
            }
        }

        private DateTime Now => _dateTimeProvider.UtcNow();

        /// <summary>
        /// Evaluated on each access, so a changed inactivity setting applies at the next check.
        /// </summary>
        private TimeSpan TimeToLive => TimeSpan.FromMinutes(VirtualProxy.Settings.SessionInactivityTimeout);

        private void SetAccessGrantedUntil(string iso8601Duration)
        {
            TimeSpan accessGrantedFor;
            try
            {
                // A null or empty duration gives the 5-minute default. Otherwise an ISO 8601
                // duration such as PT10M is parsed by XmlConvert into 10 minutes.
                accessGrantedFor = string.IsNullOrEmpty(iso8601Duration) ? _defaultRequestAccessInterval : XmlConvert.ToTimeSpan(iso8601Duration);
            }
            catch(FormatException ex)
            {
                _systemLog.Warn(() => $"Malformed request access interval from QRS/license service: {iso8601Duration}, using default: {_defaultRequestAccessInterval}".AsInvariant(), ex);
                accessGrantedFor = _defaultRequestAccessInterval;
            }

            // Measured from the moment the result is processed, not from when the request was
            // sent.
            AccessGrantedUntil = Now + accessGrantedFor;
        }

        private void RequestAccess()
        {
            try
            {
                // Skips the request while the latest activity is still inside the granted window.
                // If access is granted until 10:05, activity at 10:04 returns here and activity at
                // 10:06 continues.
                if(LastActivity <= AccessGrantedUntil)
                {
                    return;
                }

                // The first socket that needs license access supplies the connection data for the
                // request. With no such socket there is nothing to request.
                var connectionData = _webSockets.Keys.FirstOrDefault(x => x.LicenseAccessRequired)?.ConnectionData;
                if(connectionData == null)
                {
                    return;
                }

                // Only the caller that flips the flag from False to True sends a request, so
                // concurrent activity updates return while one is pending.
                if(!ChangePendingAccessRequest(PendingAccessRequestState.False, PendingAccessRequestState.True))
                {
                    return;
                }

                _accessRequester.RequestAccess(
                    connectionData,
                    result => AccessGranted(result),
                    (result, msg) => AccessDenied(result, msg),
                    false);
            }
            catch(Exception e)
            {
                // Exceptions are logged and not rethrown, so UpdateLastActivity does not fail
                // because of licensing.
                _systemLog.Warn(new LogData(SessionId), "License access request resulted in exception: ", e);
            }
        }

        private void SetPendingAccessRequest(PendingAccessRequestState to) => System.Threading.Interlocked.Exchange(ref _pendingAccessRequest, (int)to);

        /// <summary>
        /// Returns true only when the flag held the expected value and was swapped.
        /// </summary>
        private bool ChangePendingAccessRequest(PendingAccessRequestState from, PendingAccessRequestState to) => System.Threading.Interlocked.CompareExchange(ref _pendingAccessRequest, (int)to, (int)from) == (int)from;

        private void AccessGranted(AccessTypeResult result)
        {
            ProcessAccessTypeResult(result);
            // The result is stored before the flag is cleared, so the next request is checked
            // against the new grant window.
            SetPendingAccessRequest(PendingAccessRequestState.False);
            // Both result callbacks lock the same dictionary object, so a grant and a denial
            // cannot update the sockets at the same time.
            lock(_webSockets)
            {
                foreach(var webSocket in _webSockets.Keys.Where(x => x.LicenseAccessRequired))
                {
                    webSocket.ConnectionData.AccessTypeResult = result;
                }
            }
        }

        private void AccessDenied(AccessTypeResult result, Func<string> msg)
        {
            ProcessAccessTypeResult(result);
            SetPendingAccessRequest(PendingAccessRequestState.False);
            lock(_webSockets)
            {
                foreach(var webSocket in _webSockets.Keys.Where(x => x.LicenseAccessRequired))
                {
                    webSocket.ConnectionData.AccessTypeResult = result;
                    // Every licensed socket is closed with an AccessDenied notification that
                    // carries the message built by msg.
                    webSocket.CloseServerSocket(new ProxyClientNotification(ClientMessageMethod.AccessDenied, msg(), ClientNotificationSeverity.Warning), () => { });
                }
            }
        }

        /// <summary>
        ///  Checks if this instance is equal to the other instance by comparing the SessionId.
        /// </summary>
        public bool Equals(MetaSession other)
        {
            if(other == null)
            {
                return false;
            }

            if(ReferenceEquals(this, other))
            {
                return true;
            }

            // Two sessions are equal when their session id strings are equal, even if they are
            // different instances.
            return Equals(other.SessionId, SessionId);
        }

        /// <summary>
        ///     An instance is equal to another instance when their SessionIds are equal
        /// </summary>
        public override bool Equals(object obj)
        {
            if(obj == null)
            {
                return false;
            }

            if(ReferenceEquals(this, obj))
            {
                return true;
            }

            // An object of another type becomes null after the cast, so the comparison returns
            // false.
            return Equals(obj as MetaSession);
        }

        public override int GetHashCode()
        {
            // Hashes the same session id that Equals compares, so equal sessions get equal hash
            // codes.
            return SessionId != null ? SessionId.GetHashCode() : 0;
        }

        /// <summary>
        /// The enum values are stored as ints in _pendingAccessRequest for the Interlocked
        /// operations.
        /// </summary>
        private enum PendingAccessRequestState
        {
            False = 0,
            True = 1
        }

        /// <summary>
        /// Used when the license result gives no duration or a duration that cannot be parsed.
        /// </summary>
        private static readonly TimeSpan _defaultRequestAccessInterval = TimeSpan.FromMinutes(5);
        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;
        private static readonly ProxyClientNotification _defaultFinalNotification = new ProxyClientNotification(ClientMessageMethod.ServerClose, "Session closed by server", ClientNotificationSeverity.Warning);

        private readonly MetaSessionData _data;
        private readonly IPerformanceInfo _performanceInfo;
        private readonly Func<WrappedTimerParameters, IWrappedTimer> _timerFactory;
        private readonly ILicenseAccessRequester _accessRequester;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly ITreeLifetimeScope _sessionScope;

        /// <summary>
        /// Each value is the connection data captured when the socket registered. The license
        /// callbacks read the socket's current ConnectionData instead.
        /// </summary>
        private readonly ConcurrentDictionary<IWebSocketManager, IConnectionData> _webSockets;
        private readonly DisposeLock _disposeLock;
        private readonly IQSLog _auditLog;
        private readonly IQSLog _systemLog;

        private ProxyClientNotification _finalNotification;

        /// <summary>
        /// 0 means no request is pending and 1 means a request is in flight. It is changed only
        /// through the Interlocked helpers.
        /// </summary>
        private int _pendingAccessRequest;
    }
}
