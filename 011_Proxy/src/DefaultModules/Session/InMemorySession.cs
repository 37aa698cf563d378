/*
 * Keeps proxy sessions in a local SessionLogic.Session store and offers them through the same
 * handler-based interface as the REST session client. Each operation runs its store call inside
 * handler.CallSync. A second lambda writes any exception to the module-loader system log. Adds and
 * lookups also write a debug entry to the audit log, tagged with the handler's connection data.
 * All calls on one instance share the same store.
 */
using System;
using System.Linq;
using System.Reflection;
using Proxy.Core;
using Proxy.Util;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;
using ModuleBase;
using SessionLogic;

namespace Proxy.DefaultModules.Session
{
    public class InMemorySession : IMemorySession
    {
        private const string ERROR_MESSAGE = "Fatal error; InMemorySession";

        /// <summary>
        /// Source type handed to the log manager, so log entries are attributed to this class.
        /// </summary>
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        private readonly SessionLogic.Session _session;
        private readonly IQSLog _systemLog;
        private readonly IQSLog _auditLog;

        public InMemorySession(IQSLogManager logManager)
        {
            // Checked before any logger is created, so a missing manager fails with
            // ArgumentNullException instead of a null dereference.
            if (logManager == null)
            {
                throw new ArgumentNullException(nameof(logManager));
            }
            _systemLog = logManager.GetLogger(Facility.ModuleLoader, _declaringType);
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
            _session = new SessionLogic.Session();
        }

        public void PostSession(SessionData sessionData, AsyncHandler<AddedSession> handler)
        {
            handler.CallSync(() =>
            {
                var addedSession = _session.PostSession(sessionData);
                // Fields are read with ?. so a null result from the store is still logged, with
                // nulls, instead of throwing inside the logged call.
                _auditLog.DebugFormat(new AuditLogData(handler.ConnectionData),
                    "Added inMemorySession for user: {0}, valid: {1}, session id: {2}",
                    ModuleBase.BaseUser.ToString(addedSession?.UserDirectory, addedSession?.UserId),
                    addedSession?.IsValid, addedSession?.SessionId);
                return addedSession;
            }, ex => _systemLog.Error(new LogData(sessionData?.SessionId), "Fatal error; InMemorySession.PostSession", ex));
        }

        public void GetSession(string sessionId, AsyncHandler<SessionData> handler)
        {
            handler.CallSync(() =>
            {
                var sessionData = _session.GetSession(sessionId);
                _auditLog.DebugFormat(new AuditLogData(handler.ConnectionData),
                    "Getting inMemorySession for user: {0}, valid: {1}, session id: {2}",
                    ModuleBase.BaseUser.ToString(sessionData?.UserDirectory, sessionData?.UserId),
                    sessionData?.IsValid, sessionData?.SessionId);
                return sessionData;
            },  ex => _systemLog.Error(new LogData(sessionId), "Fatal error; InMemorySession.GetSession", ex));
        }

        public void DeleteSession(string sessionId, AsyncHandler<DeletedSession> handler)
        {
            handler.CallSync(() => _session.DeleteSession(sessionId),
                ex => _systemLog.Error(new LogData(sessionId), "Fatal error; InMemorySession.DeleteSession", ex));
        }

        public void DeleteUser(BaseUser user, AsyncHandler<SessionData[]> handler)
        {
            handler.CallSync(() => _session.DeleteUser(user), ex => _systemLog.Error("Fatal error; InMemorySession.DeleteUser", ex));
        }

        public void GetUser(BaseUser user, AsyncHandler<SessionData[]> handler)
        {
            handler.CallSync(() => _session.GetUser(user), ex => _systemLog.Error("Fatal error; InMemorySession.GetUser", ex));
        }

        public void GetSessions(AsyncHandler<SessionData[]> handler)
        {
            // ToArray turns the store's sequence into the array type that the SessionData[]
            // handler expects.
            handler.CallSync(() => _session.GetSessions().ToArray(), ex => _systemLog.Error("Fatal error; InMemorySession.GetSessions", ex));
        }
    }
}
