using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Autofac.Features.OwnedInstances;
using Garvovex.Sense.Common.Timers;
using Garvovex.Sense.Logging;
using Garvovex.Sense.Common.Ioc.Attributes;
using Proxy.Util;

namespace Proxy.SessionEstablishment.Authentication.SAML
{
    /// <summary>
    /// Registered as a singleton, but SamlAuthenticationHandler also creates its own instance.
    /// </summary>
    [IoCSingleton]
    public class SamlCleanLogoutRequestIDs
    {
        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;
        private readonly Func<WrappedTimerParameters, Owned<IWrappedTimer>> _wrappedTimerFactory;
        /// <summary>
        /// The public list is shared between request threads and timer callbacks; access it while holding a lock on the list itself.
        /// </summary>
        public readonly List<string> LogoutRequestIdList;
        private readonly IQSLog _auditLog;
        // Maximum number of minutes from issuing a logout request, until a valid
        // logoutRequest id is cleared if no response has been received from IDP
        private const int SAML_LOGOUT_REQUEST_ID_VALID_MINUTES = 1;
        
        public SamlCleanLogoutRequestIDs(Func<WrappedTimerParameters, Owned<IWrappedTimer>> wrappedTimerFactory,
            IQSLogManager logManager)
        {
            if (logManager == null)
            {
                throw new ArgumentNullException("logManager");
            }
            _wrappedTimerFactory = wrappedTimerFactory ?? throw new ArgumentNullException(nameof(wrappedTimerFactory));
            LogoutRequestIdList = new List<string>();
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
        }

        /// <summary>
        /// Schedules a one-shot removal of the ID after SAML_LOGOUT_REQUEST_ID_VALID_MINUTES (1
        /// minute). IDs not already in the list are ignored, so callers must add first.
        /// </summary>
        public void PendingCleanSamlLogoutRequestId(string logoutRequestId)
        {
            if (logoutRequestId == null)
            {
                throw new ArgumentNullException(nameof(logoutRequestId));
            }

            string requestId;
            lock (LogoutRequestIdList)
            {
                requestId = LogoutRequestIdList.Find(id => id.Equals(logoutRequestId));
            }
            if (!string.IsNullOrEmpty(requestId))
            {
                _wrappedTimerFactory(
                    new WrappedTimerParameters(
                        TimeSpan.FromMinutes(SAML_LOGOUT_REQUEST_ID_VALID_MINUTES), // Waiting period before running the action
                        TimeSpan.FromMilliseconds(
                            -1), // If timespan is -1 milliseconds, the action will be only evoked once so it doesn't need to be stopped
                        () =>
                        {
                            try
                            {
                                // The removal finds nothing if a response already consumed the ID,
                                // so the log line is written only for real timeouts. Any exception
                                // is swallowed so the timer thread never fails.
                                bool removed;
                                lock (LogoutRequestIdList)
                                {
                                    removed = LogoutRequestIdList.Remove(logoutRequestId);
                                }
                                if (removed)
                                {
                                    _auditLog.InfoFormat(new AuditLogData(null), "No logout response has been received from IDP within {0} minute(s). LogoutRequestId: {1}",
                                        SAML_LOGOUT_REQUEST_ID_VALID_MINUTES, requestId);
                                }
                            }
                            catch { }
                            return;
                        },
                        CancellationToken.None,
                        null));
            }
        }
    }
}
