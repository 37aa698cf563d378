using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web;
using ModuleBase;
using Garvovex.Sense.Logging;

namespace Proxy.DefaultModules.Authentication
{
    /// <summary>
    /// The login form of the login module: GET shows the form, POST carries "DOMAIN\user" and a
    /// password. A valid account of this machine (DOMAIN is the machine name) is approved, anyone
    /// else gets 401 and the form again.
    /// </summary>
    public class FormAuthenticationRequestHandler : IFormAuthenticationRequestHandler
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        private readonly IApproveUserHandler _approveUserHandler;
        private readonly IQSLog _auditSecurityLog;
        private string _formTemplate;
        private string _errorPageTemplate;

        public FormAuthenticationRequestHandler(IApproveUserHandler approveUserHandler, IQSLogManager logManager)
        {
            _approveUserHandler = approveUserHandler;
            _auditSecurityLog = logManager.GetLogger(Facility.AuditSecurity, _declaringType);
        }

        public void SetAuthenticationFormTemplate(string authenticationFormTemplate) => _formTemplate = authenticationFormTemplate;

        public void SetErrorPageTemplate(string errorPageTemplate) => _errorPageTemplate = errorPageTemplate;

        public void HandleAuthenticationRequest(HttpListenerContext context)
        {
            var targetId = context.Request.QueryString["targetId"];
            if (context.Request.HttpMethod == "GET")
            {
                AuthenticationPages.Write(context, 200, _formTemplate, AuthenticationPages.DefaultForm, string.Empty, targetId);
                return;
            }

            if (context.Request.HttpMethod != "POST")
            {
                AuthenticationPages.Write(context, 405, _errorPageTemplate, AuthenticationPages.DefaultError, "Method not allowed");
                return;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            var parts = (form["username"] ?? string.Empty).Split(new[] { '\\' }, 2);
            if (parts.Length == 2 && LocalAccounts.IsValid(parts[0], parts[1], form["pwd"]))
            {
                _auditSecurityLog.InfoFormat("Form login of {0} accepted", form["username"]);
                _approveUserHandler.Approve(context, new BaseUser(parts[0], parts[1]));
                return;
            }

            _auditSecurityLog.WarnFormat("Form login of {0} refused", form["username"]);
            AuthenticationPages.Write(context, 401, _formTemplate, AuthenticationPages.DefaultForm, "The user name or password is not valid.", targetId);
        }

        /// <summary>
        /// Plays the Windows logon of a local account on this machine: the domain must be the
        /// machine name, the password must match the account's hash in /etc/shadow (crypt(3) of
        /// libcrypt); locked accounts and accounts without a password fail. Needs root.
        /// </summary>
        private static class LocalAccounts
        {
            private static readonly object _cryptLock = new object();

            [DllImport("libcrypt.so.1", EntryPoint = "crypt")]
            private static extern IntPtr Crypt(string key, string setting);

            public static bool IsValid(string domain, string userId, string password)
            {
                if (!string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(userId) || password == null)
                {
                    return false;
                }

                string hash;
                try
                {
                    hash = File.ReadAllLines("/etc/shadow").Select(line => line.Split(':')).FirstOrDefault(fields => fields.Length > 1 && fields[0] == userId)?[1];
                }
                catch (UnauthorizedAccessException)
                {
                    // Not running as root: no password can be checked.
                    return false;
                }
                if (string.IsNullOrEmpty(hash) || hash[0] == '!' || hash[0] == '*')
                {
                    return false;
                }

                lock (_cryptLock)
                {
                    var result = Crypt(password, hash);
                    return result != IntPtr.Zero && Marshal.PtrToStringAnsi(result) == hash;
                }
            }
        }
    }
}
