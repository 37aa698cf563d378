/*
 * Wraps another session client and keeps the proxy's own per-session state in step with the
 * session store. Every call is forwarded to the wrapped client. Posts and deletes are wrapped with
 * BeforeComplete callbacks that receive the wrapped call's result. A valid post creates an
 * IMetaSession in a concurrent map keyed by session id. For a new, non-anonymous user it also asks
 * the central QRS client to sync user attributes. Deletes remove and dispose the matching meta
 * sessions and clear pending SAML properties. They also clear the engine and printing
 * load-balancing caches for the user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Proxy.Communication.Rest;
using Proxy.Core;
using Proxy.Core.Connection;
using IMetaSession = Proxy.SessionEstablishment.Session.IMetaSession;
using MetaSessionData = Proxy.SessionEstablishment.Session.MetaSessionData;
using Proxy.Ioc;
using Proxy.Settings;
using Proxy.Util;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;
using ModuleBase;
using SessionLogic;
using Proxy.SessionEstablishment.Authentication.SAML;

namespace Proxy.DefaultModules.Session
{
    public sealed class SessionClientHandler : ISessionClientHandler
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        /// <summary>
        /// Source of the two load-balancing handlers cleared on delete; it is also passed into each
        /// new meta session.
        /// </summary>
        private readonly Proxy.Settings.IVirtualProxy _virtualProxy;
        /// <summary>
        /// Parent scope from which a child lifetime scope is started for every new meta session.
        /// </summary>
        private readonly ITreeLifetimeScope _settingsScope;

        private ISessionClient WrappedSessionClient { get; }

        private readonly IQSLog _auditLog;
        private readonly IQSLog _serviceLog;
        private readonly IQSLog _auditActivityLog;
        /// <summary>
        /// Maps a session id to the meta session built in AddNewSession; entries leave only through
        /// RemoveSession, which disposes them.
        /// </summary>
        private readonly ConcurrentDictionary<string, IMetaSession> _sessionMap = new ConcurrentDictionary<string, IMetaSession>();
        private readonly Proxy.SessionEstablishment.Authentication.SAML.ISamlAuthenticationResponseDataRepository _samlAuthenticationResponseData;
        /// <summary>
        /// Taken from the proxy settings once in the constructor; used only to sync attributes of
        /// newly seen users.
        /// </summary>
        private readonly ICentralQrsClient _centralQrsClient;

        public SessionClientHandler(Proxy.Settings.IVirtualProxy virtualProxy, ISessionClient wrappedSessionClient, IProxyConfiguration proxyConfiguration,
            IQSLogManager logManager, ITreeLifetimeScope settingsScope,
            Proxy.SessionEstablishment.Authentication.SAML.ISamlAuthenticationResponseDataRepository samlAuthenticationResponseData)
        {
            WrappedSessionClient = wrappedSessionClient ?? throw new ArgumentNullException(nameof(wrappedSessionClient));
            _virtualProxy = virtualProxy ?? throw new ArgumentNullException(nameof(virtualProxy));
            _settingsScope = settingsScope ?? throw new ArgumentNullException(nameof(settingsScope));
            _samlAuthenticationResponseData = samlAuthenticationResponseData ?? throw new ArgumentNullException(nameof(samlAuthenticationResponseData));
            if (proxyConfiguration == null)
            {
                throw new ArgumentNullException(nameof(proxyConfiguration));
            }
            if (logManager == null)
            {
                throw new ArgumentNullException(nameof(logManager));
            }
            // All six dependencies are checked before any is used, so a null one fails here with
            // ArgumentNullException instead of later during a request.
            _centralQrsClient = proxyConfiguration.ProxySettings.CentralQrsClient;
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
            _serviceLog = logManager.GetLogger(Facility.ServiceHost, _declaringType);
            _auditActivityLog = logManager.GetLogger(Facility.AuditActivity, _declaringType);
        }

        public void PostSession(SessionData sessionData, AsyncHandler<AddedSession> handler)
        {
            // The callback hands the added session to NotifyOfPostSession as part of completing
            // this call, so meta-session registration is tied to the post itself.
            WrappedSessionClient.PostSession(sessionData, handler.BeforeComplete(addedSession =>
            {
                NotifyOfPostSession(addedSession, handler.ConnectionData);
            }));
        }

        public void GetSession(string sessionId, AsyncHandler<SessionData> handler)
        {
            WrappedSessionClient.GetSession(sessionId, handler);
        }

        public void GetSessions(AsyncHandler<SessionData[]> handler)
        {
            WrappedSessionClient.GetSessions(handler);
        }

        public void DeleteSession(string sessionId, AsyncHandler<DeletedSession> handler)
        {
            var wrappedHandler = handler.BeforeComplete(deletedSession =>
            {
                // A null result means nothing was deleted, so neither the meta session nor the
                // load-balancing caches are touched.
                if (deletedSession == null) return;
                ClearSessions(deletedSession.Session);
                // Caches are cleared only when the store reports this was the user's last session;
                // while other sessions remain, their engine and printing assignments stay.
                if (deletedSession.LastSessionForUser)
                {
                    ClearLoadBalancingCache(deletedSession.Session.BaseUser);
                }
            });

            WrappedSessionClient.DeleteSession(sessionId, wrappedHandler);
        }

        public void DeleteUser(BaseUser user, AsyncHandler<SessionData[]> handler)
        {
            // Unlike DeleteSession, this clears the caches unconditionally and removes every
            // returned session, because all of the user's sessions are being deleted.
            var wrappedHandler = handler.BeforeComplete(sessionStructs =>
            {
                _auditLog.DebugFormat("Deleted user {0}", user);
                ClearSessions(sessionStructs);
                ClearLoadBalancingCache(user);
            });

            WrappedSessionClient.DeleteUser(user, wrappedHandler);
        }

        public void GetUser(BaseUser user, AsyncHandler<SessionData[]> handler)
        {
            WrappedSessionClient.GetUser(user, handler);
        }

        public void NotifyOfPostSession(AddedSession addedSession, IConnectionData connectionData)
        {
            // Null or invalid results are ignored, so no meta session is created for a rejected
            // session.
            if (addedSession == null || !addedSession.IsValid) return;
            AddNewSession(addedSession.Session);
            // Only a result flagged NewUser continues to the attribute sync; existing users stop
            // after the meta session is added.
            if (!addedSession.NewUser) return;
            var user = addedSession.Session.BaseUser;

            // On completion the handler writes the outcome to the audit and audit-activity logs,
            // and the boolean picks "was" or "was not" successful. On failure it logs to the
            // audit, audit-activity and service logs with the exception's HResult and message.
            AsyncHandler<bool> syncHandler = new AsyncHandler<bool>(connectionData,
                success =>
                {
                    _auditLog.Info(new AuditLogData(connectionData, user: user), $"Syncing user attributes for user {user} was " + (success ? "" : "not ") + "successful");
                    _auditActivityLog.LogInfoToAuditActivityLog(connectionData, UseCase.Raptor, $"Syncing user attributes for user '{user}'", "NotifyOfPostSession", 0); 
                }, ex =>
                {
                    _auditLog.Error(new AuditLogData(connectionData, user: user), $"Error when trying to sync user attributes for {user}", ex);
                    var customMessage = $"Syncing user attributes for user '{user}' failed";
                    _auditActivityLog.LogErrorToAuditActivityLog(connectionData, UseCase.Raptor, customMessage, "NotifyOfPostSession", ex.HResult, ex.Message);
                    _serviceLog.LogErrorToServiceLog(connectionData, UseCase.Raptor, customMessage, ex.HResult, ex.Message);
                    _auditLog.Info(new AuditLogData(connectionData, user: user), $"Syncing user attributes for user {user} was not successful");
                });

            // Anonymous users still get a meta session but are never synced.
            if (CallContextExtensions.IsAnonymousUser(user.UserDirectory, user.UserId)) return;
            _centralQrsClient.SyncLoggedInUser(syncHandler, user);
        }

        public IMetaSession GetMetaSession(string sessionId)
        {
            IMetaSession metaSession;
            // When the id is unknown, including a session already removed by a delete, a debug
            // entry is written and null is returned.
            if (_sessionMap.TryGetValue(sessionId, out metaSession))
            {
                return metaSession;
            }
            _auditLog.DebugFormat(new LogData(sessionId), "Session {0} wasn't found; it was probably already removed", sessionId);
            return null;
        }

        private void RemoveSession(SessionData sessionData)
        {
            if (sessionData == null) return;

            IMetaSession metaSession;
            // TryRemove lets only one caller remove an entry. If two deletes race, only the one
            // that removes it disposes it and writes the stop-session logs; the other logs a
            // warning.
            if (_sessionMap.TryRemove(sessionData.SessionId, out metaSession))
            {
                metaSession.SafeDispose();
                
                //// Remove caches with SAML additional properties attached to the specific session.
                _samlAuthenticationResponseData.PendingCleanSamlAdditionalProperties(metaSession.SessionId);

                _auditLog.InfoFormat(new AuditLogData(null, null, null, sessionData), "Session id = {0} and all dependents have been deleted.",
                    sessionData.SessionId);
                _auditActivityLog.Info(
                    new AuditActivityLogData(sessionData.UserDirectory, sessionData.UserId, null,
                       sessionData.SessionId, "0", "0", "0", $"{sessionData.UserDirectory}\\{sessionData.UserId}",
                        "", GarvovexService.Proxy, "/qps/sessionstop", UseCase.ProxyServiceInbound, 0),
                    $"Stop session for user '{sessionData.UserDirectory}\\{sessionData.UserId}' . Session id = '{sessionData.SessionId}' and all dependents will be deleted.");
            }
            else
            {
                _auditLog.WarnFormat(new AuditLogData(null, null, null, sessionData), "Session id = {0} could not be deleted from the SessionActivityMap; most certainly because it was already removed.",
                   sessionData.SessionId);
            }
        }

        private void AddNewSession(SessionData sessionData)
        {
            var sessionId = sessionData.SessionId;
            // Each meta session gets its own child lifetime scope. The factory resolved from that
            // scope builds the meta session from this virtual proxy and the session data.
            var metaSession = _settingsScope.BeginLifetimeScope().Resolve<Func<MetaSessionData, IMetaSession>>().Invoke(new MetaSessionData(_virtualProxy, sessionData));
            // On a duplicate id the existing entry is kept, and the newly built meta session is
            // disposed and logged as an error.
            if (!_sessionMap.TryAdd(sessionId, metaSession))
            {
                metaSession.SafeDispose();
                _auditLog.ErrorFormat(new AuditLogData(null, null, null, sessionData), "Couldn't add new session {0} because the same session id had already been added", sessionId);
            }
        }

        private void ClearLoadBalancingCache(BaseUser baseUser)
        {
            // Both the engine and the printing handlers are cleared, so neither keeps assignments
            // for this user.
            _virtualProxy.EngineLoadBalancingHandler.ClearLoadBalancingCache(baseUser);
            _virtualProxy.PrintingLoadBalancingHandler.ClearLoadBalancingCache(baseUser);
        }

        /// <summary>
        /// params lets DeleteSession pass a single SessionData and DeleteUser pass an array. A null
        /// array is logged as "none" and returns; null elements are skipped inside RemoveSession.
        /// </summary>
        private void ClearSessions(params SessionData[] sessions)
        {
            _auditLog.Debug(() => "ClearSessions: " + (sessions == null ? "none" : string.Join(", ", sessions.ToList())));

            if (sessions == null) return;

            foreach (var session in sessions)
            {
                RemoveSession(session);
            }
        }
    }
}
