/*
 * Owns the authentication engines and their lifecycle. The constructor makes sure an SSL
 * certificate is installed for the authentication port. It always creates an HTTPS engine through
 * the factory, and creates an HTTP engine only when AllowHttp is set. Start and Stop apply the
 * same helper to each engine in turn. A helper skips an engine that was never created, and it logs
 * success or failure without rethrowing, so a failure on one port does not prevent the other
 * engine from being handled.
 */
using System;
using System.Globalization;
using System.Reflection;
using Proxy.Settings;
using Proxy.Util;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication.Security;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;
using Proxy.Core;

namespace Proxy.DefaultModules.Authentication
{
    internal class AuthenticationServer : IAuthenticationServer
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        private readonly IAuthenticationEngine _httpEngine;
        private readonly IAuthenticationEngine _httpsEngine;

        private readonly IQSLog _systemLog;
        private readonly IQSLog _serviceLog;

        public AuthenticationServer(IProxyConfiguration config, ICertSetup certSetup, IQSLogManager logManager, Func<int, bool, IAuthenticationEngine> authenticationEngineProvider)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (certSetup == null) throw new ArgumentNullException(nameof(certSetup));
            if (logManager == null) throw new ArgumentNullException(nameof(logManager));

            var proxyService = config.ProxySettings.ProxyService;
            // The certificate comes from certSetup when
            // QPSMain.DisableAuthenticationPortRedirection is set, and otherwise from the
            // configured browser certificate.
            certSetup.InstallExternalSSLIfNotPresent(proxyService.Settings.AuthenticationListenPort, QPSMain.DisableAuthenticationPortRedirection ? certSetup.GetSslBrowserCert() : config.ProxySettings.SslBrowserCert);

            _systemLog = logManager.GetLogger(Facility.System, _declaringType);
            _serviceLog = logManager.GetLogger(Facility.Service, _declaringType);

            // The factory takes the port and whether the engine uses SSL.
            _httpsEngine =
                authenticationEngineProvider.Invoke(proxyService.Settings.AuthenticationListenPort, true);

            // Without AllowHttp, _httpEngine stays null. The activate and deactivate helpers treat
            // a null engine as nothing to do.
            if (proxyService.Settings.AllowHttp)
                _httpEngine =
                    authenticationEngineProvider.Invoke(proxyService.Settings.UnencryptedAuthenticationListenPort,
                        false);
        }

        public void Start()
        {
            // HTTPS is activated first. Its failure is logged inside the helper, so the HTTP
            // engine is still attempted.
            ActivateEngine(_httpsEngine, true);
            ActivateEngine(_httpEngine, false);
        }

        public void Stop()
        {
            DectivateEngine(_httpsEngine, true);
            DectivateEngine(_httpEngine, false);
        }

        private void ActivateEngine(IAuthenticationEngine authenticationEngine, bool ssl)
        {
            if (authenticationEngine == null) return;

            string messageToLog;
            try
            {
                authenticationEngine.Activate();
                // With ssl false and port 4248, this logs "Started 'non-' SSL authentication
                // server on port '4248'". With ssl true, the quotes are empty.
                messageToLog = string.Format(CultureInfo.InvariantCulture, "Started '{0}' SSL authentication server on port '{1}'", ssl ? string.Empty : "non-", authenticationEngine.ListenerPort);
                _systemLog.Info(messageToLog);
                ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.ServiceStartup, messageToLog, 0, "Success");
            }
            catch (Exception ex)
            {
                // An exception from Activate is logged and not rethrown. Start therefore returns
                // normally even when a port could not be bound.
                messageToLog = (ssl ? "SSL" : "Non-SSL") + " authentication server was not started on port " + authenticationEngine.ListenerPort.AsInvariant() + ". Port most likely bound by another process";
                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.ServiceStartup, messageToLog, ex.HResult, ex.Message);
                _systemLog.Error(messageToLog, ex);
            }
        }

        private void DectivateEngine(IAuthenticationEngine authenticationEngine, bool ssl)
        {
            if (authenticationEngine == null) return;

            string messageToLog;
            try
            {
                // Deactivate returns without closing anything when the engine was never running,
                // and that case is still logged here as stopped.
                authenticationEngine.Deactivate();
                messageToLog = string.Format(CultureInfo.InvariantCulture, "Stopped '{0}' ssl authentication server on port '{1}'", ssl ? string.Empty : "non-", authenticationEngine.ListenerPort);
                _systemLog.Info(messageToLog);
                ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.ServiceShutdown, messageToLog, 0, "Success");
            }
            catch (Exception ex)
            {
                // As with activation, a failure to stop is logged and not rethrown, so Stop
                // continues with the next engine.
                messageToLog = "Error when trying to stop " + (ssl ? string.Empty : "non-") + "ssl authentication server on port " + authenticationEngine.ListenerPort.AsInvariant();
                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.ServiceShutdown, messageToLog, ex.HResult, ex.Message);
                _systemLog.Error(messageToLog, ex);
            }
        }
    }
}
