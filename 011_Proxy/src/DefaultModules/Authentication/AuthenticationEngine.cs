/*
 * Serves the internal Windows and forms authentication endpoints, using two HttpListeners on one
 * port and scheme. Activate creates and starts both listeners and begins an accept loop on each.
 * Deactivate clears Running and closes them. Each loop accepts one request, re-arms itself while
 * Running is true, and then hands the context to the matching request handler. The Running flag is
 * shared by both loops and both lifecycle methods, and it is what stops re-arming after shutdown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Reflection;
using Proxy.Settings;
using Proxy.Util;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;

namespace Proxy.DefaultModules.Authentication
{
    public class AuthenticationEngine : IAuthenticationEngine
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        private readonly IQSLog _auditLog;
        private readonly IQSLog _auditSecurityLog;
        private readonly IQSLog _serviceLog;
        private readonly bool _useSsl;
        private readonly bool _useKerberos;
        private readonly IWindowsAuthenticationRequestHandler _windowsAuthenticationRequestHandler;
        private readonly IFormAuthenticationRequestHandler _formAuthenticationRequestHandler;
        private HttpListener _formListener;

        private HttpListener _windowsAuthenticationListener;

        public int ListenerPort { get; }

        public bool Running { get; private set; }

        public AuthenticationEngine(IQSLogManager logManager,
                                    IProxyConfiguration configuration,
                                    IWindowsAuthenticationRequestHandler windowsAuthenticationRequestHandler,
                                    IFormAuthenticationRequestHandler formAuthenticationRequestHandler,
                                    int port,
                                    bool useSsl)
        {
            if (logManager == null) throw new ArgumentNullException(nameof(logManager));
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            // Rejects anything outside the TCP port range 1 to 65535 before any listener exists.
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port));

            ListenerPort = port;
            Running = false;
            _useSsl = useSsl;
            // The Kerberos setting is read once here. It decides whether the Windows listener
            // offers Negotiate or plain NTLM.
            _useKerberos = configuration.ProxySettings.ProxyService.Settings.KerberosAuthentication;
            _windowsAuthenticationRequestHandler = windowsAuthenticationRequestHandler ?? throw new ArgumentNullException(nameof(windowsAuthenticationRequestHandler));
            // Page templates are pushed into the handlers once, at construction, so later
            // configuration changes do not reach them.
            _windowsAuthenticationRequestHandler.SetErrorPageTemplate(configuration.ProxySettings.ProxyService.Settings.ErrorPageTemplate);
            _formAuthenticationRequestHandler = formAuthenticationRequestHandler ?? throw new ArgumentNullException(nameof(formAuthenticationRequestHandler));
            _formAuthenticationRequestHandler.SetAuthenticationFormTemplate(configuration.ProxySettings.ProxyService.Settings.FormAuthenticationPageTemplate);
            _formAuthenticationRequestHandler.SetErrorPageTemplate(configuration.ProxySettings.ProxyService.Settings.ErrorPageTemplate);

            _auditLog = logManager.GetLogger(Facility.AuditActivity, _declaringType);
            _auditSecurityLog = logManager.GetLogger(Facility.AuditSecurity, _declaringType);
            _serviceLog = logManager.GetLogger(Facility.Service, _declaringType);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public void Activate()
        {
            _windowsAuthenticationListener = new HttpListener
            {
                AuthenticationSchemes = _useKerberos ? AuthenticationSchemes.Negotiate : AuthenticationSchemes.Ntlm,
                UnsafeConnectionNtlmAuthentication = false,
                IgnoreWriteExceptions = true
            };

            string hostName = _useSsl ? "https" : "http";
            string prefix = $"{hostName}://+:{ListenerPort.AsInvariant()}";

            _windowsAuthenticationListener.Prefixes.Add(prefix + string.Format(CultureInfo.InvariantCulture, "/{0}/", "internal_windows_authentication"));
            _windowsAuthenticationListener.Start();
            ReceiveRequestAsync(_windowsAuthenticationListener, _windowsAuthenticationRequestHandler.HandleAuthenticationRequest);

            _formListener = new HttpListener
            {
                IgnoreWriteExceptions = true
            };
            _formListener.Prefixes.Add(prefix + string.Format(CultureInfo.InvariantCulture, "/{0}/", "internal_forms_authentication"));
            _formListener.Start();
            // The forms listener sets no AuthenticationSchemes. Its requests reach the handler
            // without a Windows challenge.
            ReceiveRequestAsync(_formListener, _formAuthenticationRequestHandler.HandleAuthenticationRequest);

            // Set only after both listeners have started. Loops armed earlier in this method only
            // read Running after a request arrives.
            Running = true;
        }

        public void Deactivate()
        {
            if (Running)
            {
                Running = false;
                // Closing a listener completes its pending BeginGetContext. The callback then sees
                // IsListening is false and exits without re-arming.
                _windowsAuthenticationListener.Close();
                _formListener.Close();
            }
        }

        private void ReceiveRequestAsync(HttpListener httpListener, Action<HttpListenerContext> handleRequest)
        {
            // The listener is passed as the async state object, but the callback uses the captured
            // httpListener variable instead.
            httpListener.BeginGetContext(asyncResult =>
            {
                HttpListenerContext context = null;
                try
                {
                    if (!httpListener.IsListening) return;
                    context = httpListener.EndGetContext(asyncResult);
                    // The next accept is armed before the current request is handled, so a slow
                    // handler does not block new requests and several can run at once.
                    if (Running) ReceiveRequestAsync(httpListener, handleRequest);

                    handleRequest.Invoke(context);
                }
                catch (Exception e)
                {
                    // A null context means the failure came before or during EndGetContext, so
                    // re-arming at the earlier step never happened. The loop is re-armed here to
                    // keep the listener accepting. Any error from that attempt is swallowed. When
                    // a context exists, the loop was already re-armed and is not re-armed again.
                    if (context == null && Running)
                    {
                        try
                        {
                            ReceiveRequestAsync(httpListener, handleRequest);
                        }
                        catch
                        {
                        }
                    }

                    // The request URL is added to the log text only when a context was obtained,
                    // and the same message goes to the audit-security, service and audit logs.
                    Uri url = null;
                    if (context != null && context.Request != null) url = context.Request.Url;

                    var errorMessage = string.Format(CultureInfo.InvariantCulture, "Authenticate request (ReceiveRequestAsync) failed {0}", url != null ? "to " + url : string.Empty);
                    ProductionLogUtils.LogErrorToAuditSecurityLog(_auditSecurityLog, null, UseCase.DefaultCase, errorMessage, "ReceiveRequestAsync", SecurityClass.Authorization, e.HResult, e.Message);
                    ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.DefaultCase, errorMessage, e.HResult, e.Message);
                    _auditLog.Error("Error handling authentication request" + (url != null ? "to " + url : string.Empty), e);
                }
            }, httpListener);
        }
    }
}
