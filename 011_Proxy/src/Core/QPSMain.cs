/*
 * Runs the proxy service's lifecycle. Run turns command-line switches and app settings into static
 * flags, then starts Main, either inline in standalone mode or on a background task. Main runs
 * bootstrap, waits for certificates and then blocks forever, so everything after that is driven by
 * events. A certificates-installed event starts the settings poller. Each settings set it delivers
 * is applied under _synchRoot and may restart the listeners, and repository notifications are
 * routed by object type to handlers that poll again, stop or start listeners, or reload MIME
 * types. StartListening and StopListening share the _isListening flag and the listener,
 * authentication and REST server fields, and both lock _synchRoot.
 */
using Proxy.DefaultModules.Authentication;
using Proxy.Domain.Model;
using Proxy.Monitoring;
using Proxy.Notification;
using Proxy.Settings;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Communication;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Common.Monitoring;
using Garvovex.Sense.Common.Security.Certificates;
using Garvovex.Sense.Common.Security.Logging;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Security;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;
using Proxy.Communication.Rest;
using Proxy.Communication;
using Proxy.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Configuration;
using Proxy.Bootstrap;

namespace Proxy.Core
{
    /// <summary>
    /// Most runtime state is held in instance fields guarded by _synchRoot. The switches parsed in
    /// Run and the running flag are static, so every instance in the process shares them and other
    /// code can read them without a reference to this object.
    /// </summary>
    [IoCSingleton]
    public class QPSMain : IQPSMain
    {
        /// <summary>
        /// Command-line switch names. Run lowercases each name before comparing it with these, so
        /// the constants must stay lowercase to ever match.
        /// </summary>
        public static class Arguments
        {
            /// <summary>
            /// Either character may start a switch, so -nocache and /nocache are treated alike. Run
            /// ignores an argument that starts with neither.
            /// </summary>
            public const string FLAG_CHARS = "-/";
            /// <summary>
            /// Makes Run call Main on the calling thread, so Run does not return while the service
            /// is running.
            /// </summary>
            public const string STANDALONE = "standalone";
            public const string RECORD_COMMUNICATION = "record";
            public const string ENABLE_API_LOG_CONTEXT = "apilogcontext";
            public const string ENABLE_TRACE_LOG = "trace";
            public const string FORCE_NO_SSL = "forcenossl";
            public const string NO_CACHE = "nocache";
            public const string ENABLE_IPV6 = "enableipv6";
            public const string NO_CAPABILITIES = "nocapabilities";
            public const string BOOTSTRAP = "bootstrap";

            /// <summary>
            /// Removes one leading flag character in place and reports whether there was one. For
            /// example, "/nocache" becomes "nocache" and returns true, while "nocache" is left as
            /// it is and returns false. Null or empty returns false without touching arg. Only one
            /// character is stripped, so "--trace" becomes "-trace", which then matches no switch.
            /// </summary>
            public static bool StripFlagChar(ref string arg)
            {
                if (string.IsNullOrEmpty(arg))
                    return false;

                var firstChar = arg[0];
                var isPrefix = FLAG_CHARS.Any(ch => ch == firstChar);
                if (isPrefix)
                    arg = arg.Substring(1);

                return isPrefix;
            }
        }

        /// <summary>
        /// Resolved once in the type initializer, whose declaring type is QPSMain, and used as the
        /// logger source for the system and service logs.
        /// </summary>
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod()?.DeclaringType;

        /// <summary>
        /// Lock that guards settings application and the start and stop of listeners. Monitor locks
        /// are re-entrant, so OnSettingsReceived can call StartListening and StopListening, which
        /// lock it again, on the same thread.
        /// </summary>
        private readonly object _synchRoot = new object();
        /// <summary>
        /// Called on every StartListening, so each start gets a new authentication server, held in
        /// _authenticationServer until the next start.
        /// </summary>
        private Func<IAuthenticationServer> _authenticationServerProvider;
        private IAuthenticationServer _authenticationServer;
        private readonly ICertificatesInstalled _certificatesInstalled;
        private readonly IProxyEnvironment _environment;
        private readonly ILogEntityManager _logEntityManager;
        private readonly IPerformanceLogger _performanceLogger;
        private readonly IProxyConfiguration _proxyConfiguration;
        private readonly IQrsNotifier _qrsNotifier;
        private readonly IProxyServiceCertificateHelper _proxyServiceCertificateHelper;
        private readonly IQrsSettingsPoller _qrsSettingsPoller;
        /// <summary>
        /// Creates a listener from an address, a port and an HTTPS flag. StartListening passes true
        /// for the encrypted port and false for the plain one.
        /// </summary>
        private readonly Func<System.Net.IPAddress, int, bool, IRequestListener> _requestListenerProvider;
        private readonly Func<IProxyRestServer> _proxyRestServerProvider;
        private readonly IRestartStateMachine _restartStateMachine;
        private readonly ICertSetup _certSetup;
        private IMimeTypeLoader _mimeTypeLoader;
        private readonly Garvovex.Sense.Logging.IQSLog _systemLog;
        private readonly Garvovex.Sense.Logging.IQSLog _serviceLog;
        private readonly Garvovex.Sense.Logging.IQSLog _auditSecurityLog;
        /// <summary>
        /// Set before the log entity manager is started, so its scan and listener start run at most
        /// once per instance.
        /// </summary>
        private bool _hasStartedLogEntityManager = false;
        private IRequestListener _httpListener;
        private IRequestListener _httpsListener;
        /// <summary>
        /// True while the listeners count as started. StopListening does nothing while it is false.
        /// </summary>
        private bool _isListening = false;
        private readonly ILogMaster _logMaster;
        private bool _isStandalone;

        private IProxyRestServer _proxyRestServer;
        private readonly Garvovex.Sense.Logging.IQSLogManager _logManager;
        private readonly ITraceLogger<TraceLogFacility> _traceLogger;
        /// <summary>
        /// Fallback used when the InvalidSessionRequestBurstLimit app setting is missing, cannot be
        /// parsed or is out of range.
        /// </summary>
        private readonly TimeSpan _defaultInvalidSessionRequestBurstLimit = TimeSpan.FromSeconds(2);
        private readonly IBootstrapHandler _bootstrapHandler;
        private readonly IRESTEngineGlobalParameters _restEngineGlobalParameters;

        /// <summary>
        /// Throws ArgumentNullException when most dependencies are null; traceLogger,
        /// proxyServiceCertificateHelper, logMaster and restEngineGlobalParameters are not checked.
        /// The notification handler is attached here, before Run, so notifications are dispatched
        /// from construction onward.
        /// </summary>
        public QPSMain(Garvovex.Sense.Logging.IQSLogManager logManager, ITraceLogger<TraceLogFacility> traceLogger, IProxyConfiguration proxyConfiguration, IProxyEnvironment environment, ICertSetup certSetup, ICertificatesInstalled certificatesInstalled, IQrsSettingsPoller qrsSettingsPoller, IQrsNotifier qrsNotifier, IProxyServiceCertificateHelper proxyServiceCertificateHelper, IPerformanceLogger performanceLogger, IRestartStateMachine restartStateMachine, Func<System.Net.IPAddress, int, bool, IRequestListener> requestListenerProvider, Func<IAuthenticationServer> authenticationServerProvider, Func<IProxyRestServer> proxyRestServerProvider, Func<GarvovexSenseService, ILogEntityManager> logEntityManagerProvider, Func<ISetupLogFileSecurityAlgorithms> setupLogFileSecurityAlgorithms, IMimeTypeLoader mimeTypeLoader, ILogMaster logMaster, IBootstrapHandler bootstrapHandler, IRESTEngineGlobalParameters restEngineGlobalParameters)
        {
            if (logManager == null)
            {
                throw new ArgumentNullException("logManager");
            }

            if (proxyConfiguration == null)
            {
                throw new ArgumentNullException("proxyConfiguration");
            }

            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }

            if (certSetup == null)
            {
                throw new ArgumentNullException("certSetup");
            }

            if (certificatesInstalled == null)
            {
                throw new ArgumentNullException("certificatesInstalled");
            }

            if (qrsSettingsPoller == null)
            {
                throw new ArgumentNullException("qrsSettingsPoller");
            }

            if (qrsNotifier == null)
            {
                throw new ArgumentNullException("qrsNotifier");
            }

            if (performanceLogger == null)
            {
                throw new ArgumentNullException("performanceLogger");
            }

            if (restartStateMachine == null)
            {
                throw new ArgumentNullException("restartStateMachine");
            }

            if (requestListenerProvider == null)
            {
                throw new ArgumentNullException("requestListenerProvider");
            }

            if (authenticationServerProvider == null)
            {
                throw new ArgumentNullException("authenticationServerProvider");
            }

            if (proxyRestServerProvider == null)
            {
                throw new ArgumentNullException("proxyRestServerProvider");
            }

            if (logEntityManagerProvider == null)
            {
                throw new ArgumentNullException("logEntityManagerProvider");
            }

            if (setupLogFileSecurityAlgorithms == null)
            {
                throw new ArgumentNullException("setupLogFileSecurityAlgorithms");
            }

            if (mimeTypeLoader == null)
            {
                throw new ArgumentNullException("mimeTypeLoader");
            }

            if (bootstrapHandler == null)
            {
                throw new ArgumentNullException("bootstrapHandler");
            }

            // Security for log files.
            setupLogFileSecurityAlgorithms();

            _logManager = logManager;
            _traceLogger = traceLogger;
            _systemLog = logManager.GetLogger(Facility.SystemLog, _declaringType);
            _serviceLog = logManager.GetLogger(Facility.ServiceLog, _declaringType);
            // The audit log uses GetType(), which for a subclass is the runtime type, while the
            // other two logs use the fixed _declaringType.
            _auditSecurityLog = logManager.GetLogger(Facility.AuditSecurityLog, GetType());
            _proxyConfiguration = proxyConfiguration;
            _environment = environment;
            _certSetup = certSetup;
            _certificatesInstalled = certificatesInstalled;
            _qrsSettingsPoller = qrsSettingsPoller;
            _qrsNotifier = qrsNotifier;
            _proxyServiceCertificateHelper = proxyServiceCertificateHelper;
            // Detached only by StopQrsNotification during Stop.
            _qrsNotifier.NotificationEvent += QrsNotifier_NotificationEvent;
            _performanceLogger = performanceLogger;
            _restartStateMachine = restartStateMachine;
            _authenticationServerProvider = authenticationServerProvider;
            _requestListenerProvider = requestListenerProvider;
            _proxyRestServerProvider = proxyRestServerProvider;
            // The provider is called once here for the QPS service. The returned manager is
            // started later, by StartLogEntityManager.
            _logEntityManager = logEntityManagerProvider(GarvovexSenseService.QPS);
            _mimeTypeLoader = mimeTypeLoader;
            _logMaster = logMaster;
            _isStandalone = false;
            _bootstrapHandler = bootstrapHandler;
            _restEngineGlobalParameters = restEngineGlobalParameters;

            // ReSharper disable ExplicitCallerInfoArgument
            ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.Startup, "Proxy instance created");
            // ReSharper restore ExplicitCallerInfoArgument
            _systemLog.Info("Proxy created");
        }

        /// <summary>
        /// Alternative constructor that only assigns public properties by name through reflection,
        /// converting each value with CastTo to the property's type. Every dependency field stays
        /// null, so the lifecycle methods cannot run on such an instance. The public properties
        /// here are static, so values set this way are shared by the whole process. A key that
        /// names no public property makes GetProperty return null, and the SetValue call then
        /// throws a NullReferenceException.
        /// </summary>
        public QPSMain(IDictionary<string, object> featureFlags)
        {
            foreach (var pair in featureFlags)
            {
                var propertyInfo = GetType().GetProperty(pair.Key);
                propertyInfo.SetValue(this, pair.Value.CastTo(propertyInfo.PropertyType));
            }
        }

        /// <summary>
        /// Reset to true at each Run; the forcenossl switch turns it off.
        /// </summary>
        public static bool ProxyEngineSsl { get; private set; }

        /// <summary>
        /// Reset to false at each Run; set only by the nocache switch.
        /// </summary>
        public static bool NoCache { get; private set; }

        /// <summary>
        /// Chooses the bind address in StartListening: IPv6Any when true, IPv4 Any when false.
        /// Reset to true at each Run; enableipv6=false turns it off.
        /// </summary>
        public static bool DualMode { get; private set; }

        /// <summary>
        /// Reset to true at each Run; the nocapabilities switch turns it off.
        /// </summary>
        public static bool QueryCapabilities { get; private set; }

        /// <summary>
        /// Reset to None at each Run; changed only by the bootstrap switch.
        /// </summary>
        public static BootstrapMode BootstrapMode { get; private set; }

        /// <summary>
        /// Assigned from the app setting only when it parses as a bool. Run does not reset it, so
        /// otherwise the previous value stays, which is false in a fresh process.
        /// </summary>
        public static bool DisableAuthenticationPortRedirection { get; private set; }

        /// <summary>
        /// Same rule as DisableAuthenticationPortRedirection: the app setting is applied only when
        /// it parses as a bool.
        /// </summary>
        public static bool DisableRequestLicenseAccessAtSessionStart { get; private set; }

        /// <summary>
        /// Assigned from the WebSocketPingInterval app setting only when it parses as an Int32.
        /// Otherwise the previous value stays, which is 0 in a fresh process.
        /// </summary>
        public static Int32 WebSocketPingInterval { get; private set; }

        /// <summary>
        /// Always assigned by Run: the parsed app setting when it is in range, otherwise the
        /// two-second default.
        /// </summary>
        public static TimeSpan InvalidSessionRequestBurstLimit { get; private set; }

        /// <summary>
        /// Process-wide flag. OnSettingsReceived clears it while restarting listeners and sets it
        /// once settings are applied, so it is false until the first settings are applied.
        /// </summary>
        public static bool IsRunning
        {
            get { return _isRunning; }
        }

        static private bool _isRunning = false;

        /// <summary>
        /// Logs hardware details at startup. Any exception is written to the service log and
        /// swallowed, so a failure here does not stop startup.
        /// </summary>
        private void PrintHardwareInformation()
        {
            try
            {
                var hardwareInfo = new HardwareInfo(_logManager, _logMaster);
                hardwareInfo.LogHardwareInformation(UseCase.Startup, GarvovexService.Proxy);
            }
            catch (Exception ex)
            {
                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.Startup, "Error occurred while retrieving hardware information", ex.HResult, ex.Message);
            }
        }

        /// <summary>
        /// Logs the name and version of each assembly loaded into the domain at this moment whose
        /// name matches one of the listed prefixes, excluding names ending in Test or Tests, sorted
        /// by name. The informational version is preferred, then the assembly version attribute,
        /// and &lt;unknown&gt; is logged when neither is present.
        /// </summary>
        private void LogVersionInfo()
        {
            var assemblyNames = AppDomain.CurrentDomain.GetAssemblies()
                .Select(x => new
                {
                    Name = x.GetName().Name,
                    Version =
                        x.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                        ?? x.GetCustomAttribute<AssemblyVersionAttribute>()?.Version
                })
                .Where(x => Regex.IsMatch(x.Name, @"^(Proxy.*|Garvovex.*|AuthenticationLogic|LoadBalancingLogic|ModuleBase|SessionLogic)"))
                .Where(x => !Regex.IsMatch(x.Name, "Tests?$"))
                .OrderBy(x => x.Name);

            foreach (var assemblyName in assemblyNames)
            {
                _systemLog.Info($"Assembly: {assemblyName.Name}, version: {assemblyName.Version ?? "<unknown>"}");
            }
        }

        /// <summary>
        /// Writes the startup entries: a service log entry, hardware details, assembly versions,
        /// then audit and system entries saying the service is waiting for certificates. Main calls
        /// it only after ruling out bootstrap mode.
        /// </summary>
        private void LogStartup()
        {
            // ReSharper disable ExplicitCallerInfoArgument
            ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.Startup, "Starting proxy instance");
            PrintHardwareInformation();
            LogVersionInfo();
            ProductionLogUtils.LogInfoToAuditSecurityLog(_auditSecurityLog, null, UseCase.ReconfiguringCertificates, String.Format(CultureInfo.InvariantCulture, "Waiting for certificates to be installed..."));
            _systemLog.Info("Starting proxy, waiting for certificates to be installed");
            // ReSharper restore ExplicitCallerInfoArgument
        }

        /// <summary>
        /// Resets the static switches to their defaults, applies the command-line switches and app
        /// settings, then starts Main. With standalone or bootstrap, Main runs on the calling
        /// thread and this method returns only when bootstrap mode ends. Otherwise Main runs on a
        /// task and Run returns at once.
        /// </summary>
        public void Run(string[] args)
        {
            ProxyEngineSsl = true;
            NoCache = false;
            DualMode = true;
            QueryCapabilities = true;
            BootstrapMode = BootstrapMode.None;

            // Only arguments that began with - or / pass this filter, with that character removed;
            // all others are dropped silently.
            foreach (var arg in args.Select(arg =>
                {
                    if (!Arguments.StripFlagChar(ref arg))
                        return null;

                    return arg;
                }).Where(arg => arg != null))
            {
                // Splits at the first '=' only. "trace=A|B" gives the name "trace" and the value
                // "A|B", and a value may itself contain '='. The name is lowercased and trimmed;
                // the value is kept as written.
                var argParts = arg.Split(new[] { '=' }, 2);
                var argName = argParts[0].ToLowerInvariant().Trim();

                // Names that match no case fall through the switch and are ignored.
                switch (argName)
                {
                    case Arguments.STANDALONE:
                        _isStandalone = true;
                        break;
                    case Arguments.RECORD_COMMUNICATION:
                        // Only switches recording on; the file path is filled in after the loop
                        // whether or not this switch was given.
                        _restEngineGlobalParameters.RecordCommunication.Enabled = true;
                        // _restEngineGlobalParameters.RecordCommunication.FilePath is set at the end of this function.                        
                        break;
                    case Arguments.ENABLE_API_LOG_CONTEXT:
                        _restEngineGlobalParameters.EnableApiLogContext = true;
                        break;
                    case Arguments.ENABLE_TRACE_LOG:
                        // A bare -trace, with no value, activates nothing.
                        if (argParts.Length != 2)
                            break;
                        // The value is split on '|' and empty pieces are dropped. Each piece that
                        // parses case-insensitively as a TraceLogFacility is activated; pieces
                        // that do not parse are skipped.
                        var traceFlags = argParts[1].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(traceFacility => Enum.TryParse<TraceLogFacility>(traceFacility, true, out var facility) ? facility : (TraceLogFacility?)null)
                            .Where(traceFacility => traceFacility != null)
                            .Select(traceFacility => traceFacility.Value);
                        foreach (var traceFlag in traceFlags)
                        {
                            _traceLogger.Activate(traceFlag);
                        }
                        break;
                    case Arguments.FORCE_NO_SSL:
                        ProxyEngineSsl = false;
                        break;
                    case Arguments.NO_CACHE:
                        NoCache = true;
                        break;
                    case Arguments.ENABLE_IPV6:
                        var dualMode = true;
                        // A bare enableipv6 keeps DualMode true. With a value, DualMode takes the
                        // parsed bool, so enableipv6=false disables it. An unparseable value such
                        // as enableipv6=maybe skips the assignment and leaves DualMode at its true
                        // default.
                        if (argParts.Length == 1 || bool.TryParse(argParts[1], out dualMode))
                            DualMode = dualMode;
                        break;
                    case Arguments.NO_CAPABILITIES:
                        QueryCapabilities = false;
                        break;
                    // A bare bootstrap or bootstrap=install selects Install, and
                    // bootstrap=uninstall in any case selects Uninstall. Any other value, or an
                    // empty one, leaves BootstrapMode at None. Every form also forces standalone
                    // mode.
                    case Arguments.BOOTSTRAP:
                        if (argParts.Length == 1)
                        {
                            BootstrapMode = BootstrapMode.Install;
                        }
                        else if (argParts.Length == 2 && !string.IsNullOrEmpty(argParts[1]))
                        {
                            if (argParts[1].Equals("install", StringComparison.OrdinalIgnoreCase))
                                BootstrapMode = BootstrapMode.Install;
                            else if (argParts[1].Equals("uninstall", StringComparison.OrdinalIgnoreCase))
                                BootstrapMode = BootstrapMode.Uninstall;
                        }
                        _isStandalone = true;
                        break;
                }
            }

            _restEngineGlobalParameters.RecordCommunication.FilePath = _logManager.LogFilePath;

            bool disableAuthenticationPortRedirection;

            // A missing key yields null, which bool.TryParse rejects, so the property keeps its
            // earlier value.
            if (bool.TryParse(ConfigurationManager.AppSettings["DisableAuthenticationPortRedirection"], out disableAuthenticationPortRedirection))
            {
                DisableAuthenticationPortRedirection = disableAuthenticationPortRedirection;
            }

            int webSocketPingInterval;

            if (Int32.TryParse(ConfigurationManager.AppSettings["WebSocketPingInterval"], out webSocketPingInterval))
            {
                WebSocketPingInterval = webSocketPingInterval;
            }

            bool disableRequestLicenseAccessAtSessionStart;

            if (bool.TryParse(ConfigurationManager.AppSettings["DisableRequestLicenseAccessAtSessionStart"], out disableRequestLicenseAccessAtSessionStart))
            {
                DisableRequestLicenseAccessAtSessionStart = disableRequestLicenseAccessAtSessionStart;
            }

            TimeSpan invalidSessionRequestBurstLimit;
            if (TimeSpan.TryParse(ConfigurationManager.AppSettings["InvalidSessionRequestBurstLimit"], out invalidSessionRequestBurstLimit))
            {
                // Accepts zero and positive spans up to TimeSpan.FromDays(360). A valid value such
                // as 00:00:05 gives five seconds, while a negative one such as -00:00:01 falls
                // back to the default and logs a warning.
                if (invalidSessionRequestBurstLimit < TimeSpan.Zero || invalidSessionRequestBurstLimit > TimeSpan.FromDays(360))
                {
                    _systemLog.Warn("InvalidSessionRequestBurstLimit must be between 0 seconds and 365 days");
                    InvalidSessionRequestBurstLimit = _defaultInvalidSessionRequestBurstLimit;
                }
                else
                {
                    InvalidSessionRequestBurstLimit = invalidSessionRequestBurstLimit;
                }
            }
            else
            {
                InvalidSessionRequestBurstLimit = _defaultInvalidSessionRequestBurstLimit;
            }

            // In standalone mode the infinite sleep at the end of Main holds this thread;
            // otherwise Main runs on a task from Task.Factory.StartNew.
            if (_isStandalone)
            {
                Main();
            }
            else
            {
                Task.Factory.StartNew(Main);
            }
        }

        /// <summary>
        /// Enables extra TLS versions and runs bootstrap. It then either returns when bootstrap
        /// mode is active, or starts watching for certificates and sleeps forever. Past that point
        /// all work happens in event handlers, which necessarily run on other threads.
        /// </summary>
        internal void Main()
        {
            // The |= adds TLS 1.2 and 1.1 to the process-wide allowed protocols and keeps any
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

            _logMaster.Initiate(GarvovexService.Proxy, null);

            // Bootstrap logs its own errors and does not rethrow them, so the bootstrap-mode check
            // below still runs.
            Bootstrap();

            // In bootstrap mode the method returns without waiting for certificates, so no
            // listeners are ever started.
            if (_bootstrapHandler.IsInBootstrapMode())
            {
                Console.WriteLine("Bootstrap mode has terminated. Press ENTER to exit..");
                return;
            }
            
            LogStartup();
            // The handler is attached before Start, so the certificates-found event cannot fire
            // before anyone is listening for it.
            _certificatesInstalled.CertificatesInstalledEventHandler += OnCertificatesFound;
            _certificatesInstalled.Start();

            // Blocks this thread for good; in standalone mode this is what keeps Run from
            // returning.
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Runs the bootstrap handler and turns any exception into a fatal console log entry
        /// instead of letting it end Main.
        /// </summary>
        private void Bootstrap()
        {
            try
            {
                _bootstrapHandler.Bootstrap();
            }
            catch (Exception exception)
            {
                _systemLog.LogConsole(Garvovex.Sense.Logging.QSLogLevel.Fatal, () => "Fatal exception during bootstrap", exception);
            }
        }

        /// <summary>
        /// Shuts down in order. Notification handling goes first, so no notification can restart
        /// listeners. The certificate watcher and settings poller stop next, so no new settings
        /// arrive. Then the listeners and the API stop, and finally the performance logger. Each
        /// step is followed by a service log entry.
        /// </summary>
        public void Stop()
        {
            _systemLog.Info("Stopping proxy");
            // ReSharper disable ExplicitCallerInfoArgument
            ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.Shutdown, "Stopping proxy instance");
            StopQrsNotification();
            ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.Shutdown, "QRS notifications stopped");
            _certificatesInstalled.Stop();
            ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.Shutdown, "Certificate installer stopped");
            _qrsSettingsPoller.Stop();
            ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.Shutdown, "QRS settings poller stopped");
            StopListening();
            ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.Shutdown, "Listener services stopped");
            _performanceLogger.Stop();
            ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.Shutdown, "Proxy instance stopped");
            // ReSharper restore ExplicitCallerInfoArgument
            _systemLog.Info("Proxy stopped");
        }

        /// <summary>
        /// Only sets the flag. Run also sets it from the standalone or bootstrap switches and reads
        /// it once, near its end.
        /// </summary>
        public void StandaloneMode()
        {
            _isStandalone = true;
        }

        /// <summary>
        /// Second startup stage, reached once certificates are installed. It attaches the settings
        /// handlers before starting the poller, whose SettingsUpdated event leads to
        /// OnSettingsReceived.
        /// </summary>
        private void OnCertificatesFound(object sender, EventArgs e)
        {
            // ReSharper disable once ExplicitCallerInfoArgument
            ProductionLogUtils.LogInfoToAuditSecurityLog(_auditSecurityLog, null, UseCase.ReconfiguringCertificates, String.Format(CultureInfo.InvariantCulture, "Garvovex Certificates found, waiting for proxy settings from local repository"));
            _systemLog.Info("Garvovex certificates found, waiting for proxy settings from local repository");
            _qrsSettingsPoller.SettingsUpdated += OnSettingsReceived;
            _qrsSettingsPoller.SettingsNotFound += QrsSettingsPoller_SettingsNotFound;
            _qrsSettingsPoller.Start();
        }

        /// <summary>
        /// When the poller finds no settings, the listeners and the REST API are stopped, and they
        /// stay down until settings are applied again.
        /// </summary>
        private void QrsSettingsPoller_SettingsNotFound(object sender, EventArgs e)
        {
            StopListening();
        }

        /// <summary>
        /// Dispatches repository notifications by upper-cased object type, so the match ignores
        /// case, and unrecognised types are ignored. Any exception from a handler is caught and
        /// logged, so it does not reach the notifier.
        /// </summary>
        private void QrsNotifier_NotificationEvent(object sender, NotificationEventArgs notificationEventArgs)
        {
            try
            {
                switch (notificationEventArgs.ChangeInfo.ObjectType.ToUpperInvariant())
                {
                    case "PROXYSERVICE":
                        HandleProxyServiceSettingsChanged(notificationEventArgs);
                        break;
                    case "VIRTUALPROXYCONFIG":
                        HandleVirtualProxyConfigChanged(notificationEventArgs);
                        break;
                    case "SERVERNODECONFIGURATION":
                        HandleServerNodeConfigurationChanged(notificationEventArgs);
                        break;
                    // After the repository restarts, the proxy's registrations are needed again.
                    // With its default argument, StartQrsNotification clears all existing
                    // registrations first.
                    case "REPOSITORY_STARTED":
                        StartQrsNotification();
                        break;
                    case "MIMETYPE":
                        HandleMimeTypeChanged(notificationEventArgs);
                        break;
                }
            }
            catch (Exception e)
            {
                _systemLog.Error("Exception in notification event: " + e.Message, e);
                var exceptionMessage = string.Format(CultureInfo.InvariantCulture, "Error when handling QRS notification, notification object was: '{0}' ", notificationEventArgs.ChangeInfo.ObjectType.ToUpperInvariant());
                // ReSharper disable once ExplicitCallerInfoArgument
                ProductionLogUtils.LogInfoToServiceLog(_serviceLog,null, UseCase.LogProcessing, exceptionMessage, e.HResult, e.Message);
            }
        }

        /// <summary>
        /// Reloads MIME types for every change type; the change type appears only in the log
        /// message.
        /// </summary>
        private void HandleMimeTypeChanged(NotificationEventArgs notificationEventArgs)
        {
            _mimeTypeLoader.LoadMimeTypes();
            var message = String.Format(CultureInfo.InvariantCulture, "Proxy service {0} mimetype notification received", notificationEventArgs.ChangeInfo.ChangeType);
            // ReSharper disable once ExplicitCallerInfoArgument
            ProductionLogUtils.LogInfoToServiceLog(_serviceLog,null, UseCase.LogProcessing, message);
        }

        /// <summary>
        /// For the currently configured service, an update triggers a new poll, and a delete stops
        /// everything, including the REST API. Other change types are ignored. For any other ID,
        /// only an Add triggers a poll, whose result arrives through OnSettingsReceived.
        /// </summary>
        private void HandleProxyServiceSettingsChanged(NotificationEventArgs notificationEventArgs)
        {
            // Only update or delete notifications for the current proxy settings are handled here
            if (notificationEventArgs.ChangeInfo.ObjectID == _proxyConfiguration.ProxySettings.ProxyService.ID)
            {
                // ReSharper disable once ExplicitCallerInfoArgument
                string message = null;
                switch (notificationEventArgs.ChangeInfo.ChangeType)
                {
                    case ChangeType.Update:
                        PollForSettings("Waiting for new proxy settings from local repository (after update notification)");
                        message = String.Format(CultureInfo.InvariantCulture, "Proxy service update settings notification received. Id of notification event argument was '{0}'", notificationEventArgs.ChangeInfo.ObjectID.ToString());
                        // ReSharper disable once ExplicitCallerInfoArgument
                        ProductionLogUtils.LogInfoToServiceLog(_serviceLog,null, UseCase.LogProcessing, message);
                        break;
                    case ChangeType.Delete:
                        // The settings are loaded and set in the configuration, we can stop listening.
                        _systemLog.Info("Stopping all proxy listeners (after delete notification)");
                        message = String.Format(CultureInfo.InvariantCulture, "Proxy service delete setting notification received, Id of notification event argument was '{0}'. Stopping listener services...", notificationEventArgs.ChangeInfo.ObjectID.ToString());
                        // ReSharper disable once ExplicitCallerInfoArgument
                        ProductionLogUtils.LogInfoToServiceLog(_serviceLog,null, UseCase.LogProcessing, message);
                        StopListening();
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // This is a new proxy service settings (i.e. changed ID) so start listening after we fetched it
                if (notificationEventArgs.ChangeInfo.ChangeType == ChangeType.Add)
                {
                    PollForSettings("Waiting for new proxy settings from local repository (after add notification)");
                }
            }
        }

        /// <summary>
        /// Logs the reason and calls Start on the settings poller. New settings then arrive through
        /// OnSettingsReceived, attached in OnCertificatesFound.
        /// </summary>
        private void PollForSettings(string logMessage)
        {
            _systemLog.Info(logMessage);
            _qrsSettingsPoller.Start();
        }

        /// <summary>
        /// Acts only on virtual proxies already in the current settings, where Update and Delete
        /// trigger a new poll. An Add, or an ID not in the list, is ignored here.
        /// </summary>
        private void HandleVirtualProxyConfigChanged(NotificationEventArgs notificationEventArgs)
        {
            if (_proxyConfiguration.ProxySettings.VirtualProxies.Any(vp => vp.ID == notificationEventArgs.ChangeInfo.ObjectID))
            {
                switch (notificationEventArgs.ChangeInfo.ChangeType)
                {
                    case ChangeType.Update:
                        PollForSettings("Waiting for new proxy settings from local repository (after updated virtual proxy config)");
                        // ReSharper disable once ExplicitCallerInfoArgument
                        ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.LogProcessing, "Virtual proxy service updated settings notification received");
                        break;
                    case ChangeType.Delete:
                        PollForSettings("Waiting for new proxy settings from local repository (after deleted virtual proxy config)");
                        // ReSharper disable once ExplicitCallerInfoArgument
                        ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.LogProcessing, "Virtual proxy service deleted settings notification received");
                        break;
                }
            }
        }

        /// <summary>
        /// Fetches the changed node configuration asynchronously and applies it in the callback.
        /// For the local node, a changed host name triggers UpdateSecurity. ProxyEnabled then
        /// decides between stopping everything but the API and starting listeners that are not yet
        /// running. Separately, a central node whose ID differs from the known one causes a new
        /// poll; otherwise the fetched node is stored as the central node.
        /// </summary>
        private void HandleServerNodeConfigurationChanged(NotificationEventArgs e)
        {
            GetServerNodeConfiguration(e.ChangeInfo.ObjectID, serverNodeConfiguration =>
            {
                // Compares the notification's ID with the local node in the current settings, not
                // with the fetched object.
                if (IsLocalServerNodeConfiguration(e.ChangeInfo.ObjectID))
                {
                    if (_proxyConfiguration?.ProxySettings?.ProxyService?.ServerNodeConfiguration != null)
                    {
                        // String inequality in C# is ordinal and case-sensitive, so a change in
                        // letter case alone counts as a host name change.
                        var hostNameHasChanged = _proxyConfiguration.ProxySettings.ProxyService.ServerNodeConfiguration.HostName != serverNodeConfiguration.HostName;
                        if (hostNameHasChanged)
                        {
                            _systemLog.Info(string.Format(CultureInfo.InvariantCulture, "HostName is changed to: {0}", serverNodeConfiguration.HostName));
                            
                            // ReSharper disable once ExplicitCallerInfoArgument
                            var securityMessage = String.Format(CultureInfo.InvariantCulture, "Calling update security to rebind SSL for default service certificate. HostName is changed: {0}", hostNameHasChanged);
                            ProductionLogUtils.LogInfoToAuditSecurityLog(_auditSecurityLog, null, UseCase.ReconfiguringCertificates, securityMessage, "HandleServerNodeConfigurationChange");
                            _systemLog.Info("Calling update security");
                            _certSetup.UpdateSecurity();
                        }
                    }

                    if (serverNodeConfiguration != null)
                    {
                        if (!serverNodeConfiguration.ProxyEnabled)
                        {
                            _systemLog.Info("Stopping all proxy listeners except API (after proxy disabled notification)");
                            StopListening(leaveApiOpen: true);
                        }
                        else if (serverNodeConfiguration.ProxyEnabled && !_isListening)
                        {
                            StartListening();
                            // Reached after every StartListening call, since StartListening
                            // catches its own exceptions.
                            _restartStateMachine.SetStarted();
                        }
                    }
                }

                if (serverNodeConfiguration != null && serverNodeConfiguration.IsCentral)
                {
                    // A different ID while a central node is known means the central role moved,
                    // so full settings are fetched. When no central node is known yet, or the IDs
                    // match, the fetched object is stored directly.
                    if (_proxyConfiguration?.ProxySettings?.CentralNode != null && serverNodeConfiguration.ID != _proxyConfiguration.ProxySettings.CentralNode.ID)
                    {
                        PollForSettings("Waiting for new proxy settings from local repository (after central node has been moved)");
                    }
                    else
                    {
                        if (_proxyConfiguration?.ProxySettings != null)
                            _proxyConfiguration.ProxySettings.CentralNode = serverNodeConfiguration;
                    }
                }
            });
        }

        /// <summary>
        /// Logs a failed fetch together with the requested ID; a null exception is ignored.
        /// </summary>
        private void LogServerNodeConfigurationException(Guid id, Exception ex)
        {
            if (ex != null)
            {
                _systemLog.Warn("When trying to get ServerNodeConfiguration from local repository", ex);
                // ReSharper disable once ExplicitCallerInfoArgument
                ProductionLogUtils.LogWarningToServiceLog(_serviceLog, null, UseCase.Unspecified, string.Format(CultureInfo.InvariantCulture, "Error when obtaining server node configuration for id {0}", id.ToString()), ex.HResult, ex.Message);
            }
        }

        /// <summary>
        /// Wraps the success callback, and an error callback that logs with the ID, into an
        /// AsyncHandler. That handler goes with the ID to the local repository REST client.
        /// </summary>
        private void GetServerNodeConfiguration(Guid id, Action<ServerNodeConfiguration> action)
        {
            var asyncHandler = new AsyncHandler<ServerNodeConfiguration>(action, exception => LogServerNodeConfigurationException(id, exception));
            _environment.LocalQrsRestClient.GetServerNodeConfiguration(asyncHandler, id);
        }

        /// <summary>
        /// True only when a local node is configured and its ID equals the given one; ProxySettings
        /// and ProxyService must already be set.
        /// </summary>
        private bool IsLocalServerNodeConfiguration(Guid serverNodeConfigurationId)
        {
            var localServerNodeConfiguration = _proxyConfiguration.ProxySettings.ProxyService.ServerNodeConfiguration;

            return localServerNodeConfiguration != null
                   && localServerNodeConfiguration.ID == serverNodeConfigurationId;
        }

        /// <summary>
        /// Same comparison against the stored central node; false when none is stored.
        /// </summary>
        private bool IsCentralServerNodeConfiguration(Guid serverNodeConfigurationId)
        {
            var centralServerNodeConfiguration = _proxyConfiguration.ProxySettings.CentralNode;

            return centralServerNodeConfiguration != null
                   && centralServerNodeConfiguration.ID == serverNodeConfigurationId;
        }

        /// <summary>
        /// Detaches the handler before unregistering, so no further notification reaches this class
        /// during shutdown. Failures are logged to both logs and not rethrown.
        /// </summary>
        private void StopQrsNotification()
        {
            try
            {
                _qrsNotifier.NotificationEvent -= QrsNotifier_NotificationEvent;
                _qrsNotifier.UnregisterAllNotifications();
            }
            catch (Exception ex)
            {
                // ReSharper disable once ExplicitCallerInfoArgument
                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.Shutdown, "Error when stopping/unregistering QRS notification", ex.HResult, ex.Message);
                _systemLog.Error("Failed to unregister qrs notification: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies newly polled settings under _synchRoot, and ignores settings that still need
        /// bootstrap. When IsRestartRequired reports true, listeners are stopped first and started
        /// again once the new settings, which StartListening reads for its ports, are in place.
        /// Notifications are registered again on every call.
        /// </summary>
        private void OnSettingsReceived(object sender, ProxySettingsEventArg e)
        {
            // ReSharper disable once ExplicitCallerInfoArgument
            lock (_synchRoot)
            {
                // Returning here leaves the current settings, the listeners and IsRunning
                // untouched.
                if (_proxyConfiguration.IsBootstrapRequired(e.ProxySettings))
                {
                    _systemLog.Info("Settings has been updated but will not take effect until bootstrap mode has been run on the repository");
                    return;
                }

                bool hostNameChanged;
                bool restartRequired = _proxyConfiguration.IsRestartRequired(e.ProxySettings, out hostNameChanged);
                if (restartRequired)
                {
                    _isRunning = false;
                    StopListening();
                }

                _mimeTypeLoader.LoadMimeTypes();
                // Must run before StartListening, which reads the listen ports and AllowHttp from
                // these settings.
                _proxyConfiguration.UpdateSettings(e.ProxySettings);

                // Stores the certificate from the settings just applied, before any listener is
                // started below.
                _proxyServiceCertificateHelper.StoreCertificate(_proxyConfiguration.ProxySettings);

                if (restartRequired)
                {
                    StartListening();
                }

                // hostNameChanged becomes the unregisterAll argument, so all registrations are
                // cleared first only when the host name changed. Otherwise RegisterProxyListeners
                // is called without clearing.
                StartQrsNotification(hostNameChanged);

                if (restartRequired)
                {
                    _restartStateMachine.SetStarted();
                }

                // Has an effect only on the first settings applied; later calls do nothing.
                StartLogEntityManager();
                _isRunning = true;
            }
        }

        /// <summary>
        /// Scans existing logs and then starts the log listener. The flag is set first, so this
        /// runs at most once per instance, and if either call throws it is not retried on later
        /// settings updates.
        /// </summary>
        private void StartLogEntityManager()
        {
            if (!_hasStartedLogEntityManager)
            {
                _hasStartedLogEntityManager = true;
                _logEntityManager.ScanForLogs();
                _logEntityManager.StartLogListener();
            }
        }

        /// <summary>
        /// Optionally clears all registrations, then registers the proxy listeners with the
        /// notifier. The repository-started notification uses the default true; OnSettingsReceived
        /// passes hostNameChanged.
        /// </summary>
        private void StartQrsNotification(bool unregisterAll = true)
        {
            // ReSharper disable once ExplicitCallerInfoArgument
            ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.Startup, "Starting QRS notification request: Register proxy listeners...");
            if (unregisterAll)
            {
                _qrsNotifier.UnregisterAllNotifications();
            }

            _qrsNotifier.RegisterProxyListeners();
        }

        /// <summary>
        /// Always stops whatever is running first, so a call while already listening restarts
        /// everything. _isListening stays set only after every step succeeds. Any exception is
        /// logged and not rethrown, and whatever was already started, apart from the REST API, is
        /// stopped again.
        /// </summary>
        private void StartListening()
        {
            lock (_synchRoot)
            {
                // Does nothing when _isListening is false, so a first start goes straight on.
                StopListening();
                try
                {
                    // Read before anything starts, so settings that are not yet present throw into
                    // the catch below before any service is running.
                    var proxyServiceSettings = _proxyConfiguration.ProxySettings.ProxyService.Settings;

                    if (_performanceLogger != null)
                    {
                        _performanceLogger.Start();
                    }
                    else
                    {
                        _systemLog.Error("Performance logger is null");
                        ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.ServerStartup, "Internal error: Performance logger is null", -1, "Failed to start performance logger");
                    }

                    // ReSharper disable ExplicitCallerInfoArgument
                    ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.ServerStartup, "Starting REST server...");
                    StartProxyRestServer();
                    ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.ServerStartup, "REST server started");

                    // Replaces any earlier authentication server with a new one from the provider.
                    _authenticationServer = _authenticationServerProvider();
                    ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.ServerStartup, "Starting authentication server...");
                    _authenticationServer.Start();
                    // ReSharper restore ExplicitCallerInfoArgument
                    ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.ServerStartup, "Authentication server started");

                    // IPv6Any when DualMode is set, otherwise IPv4 Any; both listeners bind to the
                    // same address.
                    var ipAddress = DualMode ? IPAddress.IPv6Any : IPAddress.Any;
                    // The HTTPS listener is always created, on ListenPort. The HTTP one is created
                    // only when AllowHttp is set, on UnencryptedListenPort, and is null otherwise.
                    _httpsListener = _requestListenerProvider(ipAddress, proxyServiceSettings.ListenPort, true);
                    _httpListener = proxyServiceSettings.AllowHttp
                        ? _requestListenerProvider(ipAddress, proxyServiceSettings.UnencryptedListenPort, false)
                        : null;
                    _httpsListener?.Start();
                    _httpListener?.Start();

                    _systemLog.Info("Proxy is running");
                    // ReSharper disable once ExplicitCallerInfoArgument
                    ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.ServerStartup, "All listener services successfully started, proxy is now running");
                    // Reached only when every service has started.
                    _isListening = true;
                }
                catch (Exception ex)
                {
                    _systemLog.Error("When starting up QPS: ", ex);
                    ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.ServerStartup, "Error when starting listener services", ex.HResult, ex.Message);
                    // The REST API stays open: repository notifications, which start the
                    // listeners again, arrive through it.
                    _isListening = true;
                    // _isListening was forced true just above, so the StopListening guard passes
                    // and the services started before the failure are stopped. When that stop
                    // succeeds, the flag is cleared again.
                    StopListening(leaveApiOpen: true);
                }
            }
        }

        /// <summary>
        /// Stops a running REST server before asking the provider for a new one, so each call ends
        /// with a newly started instance. An earlier instance that is not running is simply
        /// replaced.
        /// </summary>
        private void StartProxyRestServer()
        {
            if (_proxyRestServer != null && _proxyRestServer.Running)
            {
                _proxyRestServer.Stop();
            }

            // ReSharper disable once ExplicitCallerInfoArgument
            ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.ServerStartup, "Starting REST server...");

            _proxyRestServer = _proxyRestServerProvider();
            _proxyRestServer.Start();
        }

        /// <summary>
        /// Does nothing unless _isListening is set, so repeated calls have no effect. The stop
        /// order is HTTPS, HTTP, the authentication server, the REST server unless leaveApiOpen,
        /// then the performance logger. If any stop throws, the remaining steps are skipped,
        /// _isListening stays true and the error is logged, so a later call runs the whole sequence
        /// again.
        /// </summary>
        private void StopListening(bool leaveApiOpen = false)
        {
            lock (_synchRoot)
            {
                if (_isListening)
                {
                    try
                    {
                        _httpsListener?.Stop();
                        _httpListener?.Stop();
                        _authenticationServer?.Stop();

                        if (!leaveApiOpen)
                        {
                            _proxyRestServer?.Stop();
                        }

                        _performanceLogger?.Stop();

                        _isListening = false;

                        _systemLog.Info("Proxy has stopped" + (leaveApiOpen ? ", API still open" : string.Empty));
                        var message = leaveApiOpen ? "Listener services stopped with API still left open" : "Listener- and API services stopped";
                        ProductionLogUtils.LogInfoToServiceLog(_serviceLog, null, UseCase.ServerShutdown, message);
                    }
                    catch (Exception ex)
                    {
                        if (leaveApiOpen)
                        {
                            ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.ServerShutdown, "Error when stopping a listener service with API still left open", ex.HResult, ex.Message);
                        }
                        else
                        {
                            ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.ServerShutdown, "Error when stopping a listener service with API status closed", ex.HResult, ex.Message);
                        }
                        _systemLog.Error("Tried to stop internal services: ", ex);
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns the trimmed value after '=' for a split argument, or an empty string when there
        /// is none. For example, ["trace", " A "] gives "A".
        /// </summary>
        private static string ExtractArg(string[] argParts)
        {
            if (argParts.Length >= 2)
            {
                return argParts[1].Trim();
            }
            return "";
        }
    }
}
