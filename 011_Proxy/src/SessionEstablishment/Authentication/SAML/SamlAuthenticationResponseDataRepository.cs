/*
 * Keeps the SAML NameID and SessionIndex for each proxy session in a concurrent dictionary keyed
 * by session id. Add stores an entry, Get reads it, and Delete drops it at once.
 * PendingCleanSamlAdditionalProperties starts a one-shot timer that drops the entry after ten
 * minutes and writes an audit entry if the entry is still there. Being a singleton, the instance
 * gives every caller the same dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Autofac.Features.OwnedInstances;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;
using Proxy.Util;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Timers;
using Garvovex.Sense.Logging;

namespace Proxy.SessionEstablishment.Authentication.SAML
{
    [IoCSingleton]
    public class SamlAuthenticationResponseDataRepository : ISamlAuthenticationResponseDataRepository
    {
        private readonly Func<WrappedTimerParameters, Owned<IWrappedTimer>> _wrappedTimerFactory;
        private readonly IQSLog _auditLog;

        /// <summary>
        /// Concurrent because the timer callbacks remove entries alongside the callers' Add, Get
        /// and Delete.
        /// </summary>
        private ConcurrentDictionary<string, ISamlAuthenticationResponseData> Properties { get; set; } =
            new ConcurrentDictionary<string, ISamlAuthenticationResponseData>();

        /// <summary>
        /// Delay before the timer in PendingCleanSamlAdditionalProperties drops a pending entry.
        /// </summary>
        private const int SAML_ADDITIONAL_PROPERTIES_VALID_MINUTES = 10;

        public SamlAuthenticationResponseDataRepository(Func<WrappedTimerParameters, Owned<IWrappedTimer>> wrappedTimerFactory,
            IQSLogManager logManager)
        {
            if (logManager == null) throw new ArgumentNullException(nameof(logManager));
            _wrappedTimerFactory = wrappedTimerFactory ?? throw new ArgumentNullException(nameof(wrappedTimerFactory));
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
        }

        public ISamlAuthenticationResponseData Get(string sessionId)
        {
            // Returns null for an unknown id; a null id makes the dictionary throw
            // ArgumentNullException.
            return Properties.TryGetValue(sessionId, out var properties) ? properties : null;
        }

        public void Add(string garvovexSessionId, NameID nameId, SessionIndex sessionIndex)
        {
            var properties = new SamlAuthenticationResponseData(nameId, sessionIndex);
            // TryAdd leaves an existing entry in place, so a second Add for the same session id
            // keeps the first NameID and SessionIndex.
            Properties.TryAdd(garvovexSessionId, properties);
        }

        public void Delete(string garvovexSessionId)
        {
            // Rejects empty ids as well as null; an id with no entry is a no-op.
            if (string.IsNullOrEmpty(garvovexSessionId)) throw new ArgumentNullException(nameof(garvovexSessionId));

            if (Get(garvovexSessionId) != null)
            {
                Properties.TryRemove(garvovexSessionId, out var _);
            }
        }

        public void PendingCleanSamlAdditionalProperties(string garvovexSessionId)
        {
            if (garvovexSessionId == null) throw new ArgumentNullException(nameof(garvovexSessionId));

            var properties = Get(garvovexSessionId);
            if (properties != null)
            {
                // Schedules a single run ten minutes ahead, since a period of -1 ms is the .NET
                // value that turns off repetition. The callback removes whatever entry holds this
                // id when it fires, so if Delete ran first nothing is removed or logged.
                _wrappedTimerFactory(
                    new WrappedTimerParameters(
                        timeSpan: TimeSpan.FromMinutes(SAML_ADDITIONAL_PROPERTIES_VALID_MINUTES),
                        period: TimeSpan.FromMilliseconds(-1),
                        action: () =>
                        {
                            try
                            {
                                // Delete pending Properties if user leaved Garvovex without logout.  
                                if (Properties.TryRemove(garvovexSessionId, out properties))
                                {
                                    // The logged values come from the entry just removed, because
                                    // TryRemove wrote it into the captured properties variable.
                                    _auditLog.InfoFormat(new AuditLogData(), "No logout response has been received from IDP within {0} minute(s). " +
                                                                             "NameId: {1}, SessionIndex: {2}",
                                        SAML_ADDITIONAL_PROPERTIES_VALID_MINUTES, properties.NameId, properties.SessionIndex);
                                }
                            }
                            catch
                            {
                                // Failed to remove properties
                                // At least we tried.
                            }
                        }
                    )
                );
            }
        }

        /// <summary>
        /// Set in the static initializer, so GetCurrentMethod returns the type initializer and
        /// DeclaringType is this class; the constructor uses it to name the audit logger.
        /// </summary>
        private static readonly Type _declaringType = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;
    }
}
