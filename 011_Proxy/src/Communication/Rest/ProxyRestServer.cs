/*
 * Hosts the proxy's REST API. The constructor sets up SSL on the configured listen port, creates
 * the engine, gets loggers, logs the settings, registers routes and initializes the about API, in
 * that order. This leaves the engine fully configured but inactive. Start activates the engine and
 * Stop deactivates it. Both write their outcome to the service log and the system log, and neither
 * rethrows the exceptions it catches.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;

using Autofac;

using Proxy.Api;
using Proxy.OpenApi;
using Proxy.Settings;
using Proxy.Util;

using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Security;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;

namespace Proxy.Communication.Rest
{
    public interface IProxyRestServer
    {
        bool Running { get; }
        void Start();
        void Stop();
    }

    public class ProxyRestServer : IProxyRestServer
    {
        /// <summary>
        /// Resolved once by reflection to this class and passed to the log manager as the owner of
        /// both loggers.
        /// </summary>
        private static readonly Type _declaringType =
           MethodInfo.GetCurrentMethod().DeclaringType;

        private readonly IRESTEngine _engine;
        private readonly IQSLog _systemLog;
        private readonly IQSLog _serviceLog;

        public ProxyRestServer(
            IProxyConfiguration configuration,
            ICertSetup certSetup,
            IProxyEnvironment environment,
            IRESTEngineFactory restEngineFactory,
            IQSLogManager logManager,
            IOpenApiInfo openApiInfo)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            if (certSetup == null)
                throw new ArgumentNullException(nameof(certSetup));

            if (environment == null)
                throw new ArgumentNullException(nameof(environment));

            if (restEngineFactory == null)
                throw new ArgumentNullException(nameof(restEngineFactory));

            if (logManager == null)
                throw new ArgumentNullException(nameof(logManager));

            var proxyService = configuration.ProxySettings.ProxyService;

            // Runs before the engine is created and long before Start activates it, so the listen
            // port's certificate setup is in place by the time the listener opens.
            certSetup.InstallSSLIfNotPresent(proxyService.Settings.RestListenPort);

            // The port and connection name come from configuration and environment. The engine is
            // only built here and is not yet listening.
            _engine = RestApiConfigurator.Main.CreateEngine(
                restEngineFactory,
                proxyService.Settings.RestListenPort,
                environment.ProxyConnectionName);

            _systemLog = logManager.GetLogger(Facility.System, _declaringType);
            _serviceLog = logManager.GetLogger(Facility.ServiceLog, _declaringType);

            if (proxyService.Settings != null)
            {
                // The loggers assigned just above must exist before this call, because it writes
                // through _serviceLog.
                LogProxySettings(proxyService);
            }

            // Routes are added after the engine exists and before Start, which is the only place
            // it is activated.
            RestApiConfigurator.Main.RegisterRoutes(_engine);

            AboutApi.Initialize(_engine.Configuration, configuration, environment, openApiInfo);
        }

        private void LogProxySettings(Domain.Model.ProxyService proxyService)
        {
            // Only public properties of type string, int, bool, DateTime or Guid are logged, one
            // info entry each. Collections and nested objects are skipped. A null value is written
            // as the text null.
            foreach (PropertyInfo propInfo in typeof(Domain.Model.ProxyServiceSettings).GetMembers().OfType<PropertyInfo>())
            {
                if (propInfo.PropertyType == typeof(string)
                    || propInfo.PropertyType == typeof(int)
                    || propInfo.PropertyType == typeof(bool)
                    || propInfo.PropertyType == typeof(DateTime)
                    || propInfo.PropertyType == typeof(Guid))
                {
                    string formatString = Format.AsInvariant($"Configuration setting {propInfo.Name}={propInfo.GetValue(proxyService.Settings) ?? "null"}");
                    ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.Setup, formatString, 0, "Success");
                }
            }
        }

        /// <summary>
        /// Used by Start to avoid activating an engine that already reports it is running.
        /// </summary>
        public bool Running { get { return _engine != null && _engine.Running; } }

        public void Start()
        {
            // A second Start while the engine is running changes nothing. It only logs a warning
            // with -1 as the code.
            if (Running)
            {
                var formatString =
                    Format.AsInvariant($"Proxy REST API server already running at port '{_engine.Configuration.ListenerPort}'");
                ProductionLogUtils.LogWarningToServiceLog(_serviceLog, null, UseCase.Setup, formatString, -1, "Warning");
                _systemLog.Warn(formatString);
                return;
            }
            try
            {
                // Only a SocketException from activation is caught below. Any other exception
                // propagates to the caller.
                _engine.Activate(GarvovexSenseService.Proxy);
                var formatString =
                    Format.AsInvariant($"Started proxy REST API server at port '{_engine.Configuration.ListenerPort}'");
                ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.Setup, formatString, 0, "Success");
                _systemLog.Info(formatString);
            }
            catch (SocketException socketException)
            {
                // A socket failure is logged to both logs and swallowed, so the caller gets no
                // exception and Running reflects whatever the engine reports.
                var formatString =
                    Format.AsInvariant($"Proxy REST API was not started at port '{_engine.Configuration.ListenerPort}', most likely bound by another process");
                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.Setup, formatString, socketException.HResult, socketException.Message);
                _systemLog.Error(formatString, socketException);
            }
        }

        public void Stop()
        {
            try
            {
                // Called even when the engine is not running. Any exception it throws is logged
                // below and not rethrown.
                _engine.Deactivate();
                var formatString =
                    Format.AsInvariant($"Stopped proxy REST API server at port '{_engine.Configuration.ListenerPort}'");
                ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.CommunicatioCleanup, formatString, 0, "Success");
                _systemLog.Info(formatString);
            }
            catch (Exception e)
            {
                var formatString =
                    Format.AsInvariant($"Error when trying to stop proxy REST API listening at port '{_engine.Configuration.ListenerPort}'");
                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.CommunicatioCleanup, formatString, e.HResult, e.Message);
                _systemLog.Error(formatString, e);
            }
        }
    }
}
