/*
 * Reads the identity the listener authenticated, turns its name into a domain and user, and passes
 * that user to the approve handler; missing or unauthenticated identities get an error page
 * instead.
 */
using System;
using System.Net;
using System.Reflection;
using ModuleBase;
using Garvovex.Sense.Logging;

namespace Proxy.DefaultModules.Authentication
{
    /// <summary>
    /// Integrated Windows authentication (NTLM/Kerberos, done by the HttpListener): an
    /// authenticated "DOMAIN\user" is approved, anyone else gets 401.
    /// </summary>
    public class WindowsAuthenticationRequestHandler : IWindowsAuthenticationRequestHandler
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        private readonly IApproveUserHandler _approveUserHandler;
        private readonly IQSLog _auditSecurityLog;
        /// <summary>
        /// Null until SetErrorPageTemplate is called, in which case the built-in error page is
        /// used.
        /// </summary>
        private string _errorPageTemplate;

        public WindowsAuthenticationRequestHandler(IApproveUserHandler approveUserHandler, IQSLogManager logManager)
        {
            _approveUserHandler = approveUserHandler;
            _auditSecurityLog = logManager.GetLogger(Facility.AuditSecurity, _declaringType);
        }

        public void SetErrorPageTemplate(string errorPageTemplate) => _errorPageTemplate = errorPageTemplate;

        public void HandleAuthenticationRequest(HttpListenerContext context)
        {
            // With no authenticated user on the context, the ?. chain yields null and the request
            // takes the 401 branch.
            var identity = context.User?.Identity;
            if (identity == null || !identity.IsAuthenticated || string.IsNullOrEmpty(identity.Name))
            {
                AuthenticationPages.Write(context, 401, _errorPageTemplate, AuthenticationPages.DefaultError, "Windows authentication failed.");
                return;
            }

            // Splits at the first backslash only: "CORP\jo" gives CORP and jo, "A\B\C" gives A and
            // "B\C", and "jo" with no backslash gives a single part.
            var parts = identity.Name.Split(new[] { '\\' }, 2);
            // A name without a domain takes the domain of the account this process runs under.
            var user = parts.Length == 2 ? new BaseUser(parts[0], parts[1]) : new BaseUser(Environment.UserDomainName, parts[0]);
            _auditSecurityLog.InfoFormat("Windows user {0} authenticated", identity.Name);
            // Approve writes and closes the response itself (redirect, or 400 for an unknown
            // targetId).
            _approveUserHandler.Approve(context, user);
        }
    }
}
