using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web;
using Garvovex.Sense.Logging;

namespace Proxy.DefaultModules.Authentication
{
    /// <summary>
    /// The login form of the login module: GET shows the form, POST carries "DOMAIN\user" and a
    /// password. Checking a password needs the Windows domain, which this machine does not have:
    /// every POST is refused with 401 and the form again.
    /// </summary>
    public class FormAuthenticationRequestHandler : IFormAuthenticationRequestHandler
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        private readonly IQSLog _auditSecurityLog;
        private string _formTemplate;
        private string _errorPageTemplate;

        public FormAuthenticationRequestHandler(IQSLogManager logManager)
        {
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
            _auditSecurityLog.WarnFormat("Login of {0} refused: no Windows domain to check the password against", form["username"]);
            AuthenticationPages.Write(context, 401, _formTemplate, AuthenticationPages.DefaultForm, "The user name or password is not valid.", form["targetId"] ?? targetId);
        }
    }
}
