/*
 * Hosts the scheduler's start-up and shutdown for both console and service runs. Run tunes the
 * thread pool, logs assembly versions, and turns flag arguments into command-line settings on the
 * node configuration. It then reads legacy switches from app settings, pushes out the REST and
 * trace settings, initialises logging, and calls Startup, directly when standalone or on a pool
 * task otherwise. Startup runs the bootstrap handler and, outside bootstrap mode, creates the
 * application and starts it through Launch. Stop shuts the application down and releases the
 * static shutdown event that a standalone Startup waits on.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Configuration;
using Garvovex.Sense.Common.Logging;
using Scheduler.Application;
using Scheduler.Bootstrap;
using Scheduler.Core;
using Scheduler.Domain;
using Scheduler.Monitoring.Logging;
using Scheduler.Monitoring.Logging.Scope;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;

namespace Scheduler
{
    internal class Main : IMain
    {
        /// <summary>
        /// Static and shared by every instance: Stop sets it, and a standalone Startup blocks on
        /// it, which keeps the console process alive until shutdown.
        /// </summary>
        private static readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);

        private readonly Func<IApplication> _applicationProvider;
        private readonly ITraceLogger<TraceLogFacility> _traceLogger;
        private readonly ILogController _logController;
        private readonly ILogScope _logScope;
        private readonly IQSLog _systemLog;
        private readonly IBootstrapHandler _bootstrapHandler;
        private readonly IRESTEngineGlobalParameters _restEngineGlobalParameters;
        private readonly IAppSettingsUtil _appSettingsUtil;
        private readonly INodeConfig _nodeConfig;
        /// <summary>
        /// Assigned in Startup from the provider; Launch and Stop use it afterwards.
        /// </summary>
        private IApplication _application;

        public Main(Func<IApplication> applicationProvider, ITraceLogger<TraceLogFacility> traceLogger, ILogController logController, ILogScope logScope, 
            IBootstrapHandler bootstrapHandler, IRESTEngineGlobalParameters restEngineGlobalParameters, IAppSettingsUtil appSettingsUtil, INodeConfig nodeConfig)
        {
#pragma warning disable 618
            // relax SSL/TLS restrictions to support TLS1.2 as well
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
#pragma warning restore 618

            _applicationProvider = applicationProvider;
            _traceLogger = traceLogger;
            _logController = logController;
            _logScope = logScope.SubScope(GetType());
            _systemLog = logScope.QsLogManager.GetLogger(Garvovex.Sense.Logging.Facility.GarvovexSenseSchedulerService, GetType());
            _bootstrapHandler = bootstrapHandler;
            _restEngineGlobalParameters = restEngineGlobalParameters;
            _appSettingsUtil = appSettingsUtil;
            _nodeConfig = nodeConfig;

            // initialise SystemTime here, after we have our IEnvironmentTime injected
            Garvovex.Sense.Common.SystemTime.Init(true);
        }

        public void SetAsStandalone()
        {
            // Called by Runner before Run when the arguments ask for a console run, so the
            // standalone setting is in place even for a bootstrap run.
            _nodeConfig.CommandLine.RunAsStandalone.Set(true);
        }

        private void LogVersionInfo()
        {
            // dump assembly versions for diagnostics
            var assemblyVersions = AppDomain.CurrentDomain.GetAssemblies()
                .Select(x => Tuple.Create(x.GetName().Name,
                    x.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? x.GetCustomAttribute<AssemblyVersionAttribute>()?.Version))
                .Where(x => Regex.IsMatch(x.Item1, @"^(Scheduler.*|Garvovex.*)"))
                .Where(x => !Regex.IsMatch(x.Item1, @"Tests?$"))
                .OrderBy(x => x.Item1);
            // Only assemblies named Scheduler* or Garvovex* are logged, and names ending in Test
            // or Tests are excluded, so Scheduler.Core.Tests is skipped. The informational version
            // is preferred over AssemblyVersionAttribute.
            foreach (var assemblyVersion in assemblyVersions)
                _logScope.System.Info($"Assembly: {assemblyVersion.Item1}, version: {assemblyVersion.Item2 ?? "<unknown>"}");
        }

        public void Run(string[] args)
        {
            // .Net has a current limitation that ThreadPool thread spawning from a WCF context will be throttled at 2 to 5 threads per second.
            // Which leads to performance degradation, thrashing, starvation and eventual error if TaskFactory.LongRunning is utilized often.
            // So we set the Minimum Thread to be twice the processors avaliable. i.e. a box with 4 will have 8 min Threadpool threads.
            {
                ThreadPool.GetMinThreads(out var minWorker, out var minIoc);
                // Both minimums are doubled, e.g. 4 worker and 4 I/O threads become 8 and 8. Of
                // the maximums, only the I/O limit is doubled, and the worker limit is set back to
                // its current value.
                ThreadPool.SetMinThreads(2 * minWorker, 2 * minIoc);
                ThreadPool.GetMaxThreads(out var maxWorker, out var maxIoc);
                ThreadPool.SetMaxThreads(maxWorker, 2 * maxIoc);
            }

            LogVersionInfo();

            // Only arguments starting with '-' or '/' are kept, without that character, and each
            // is split at the first '=' only. "-bootstrap=uninstall" gives ["bootstrap",
            // "uninstall"] and "/trace=a=b" gives ["trace", "a=b"]; any other argument is dropped.
            var relevantArgs = args.Select(arg => Arguments.StripFlagChar(ref arg) ? arg : null).Where(arg => arg != null).Select(arg => arg.Split(new[] { '=' }, 2)).ToList();
            foreach(var nextArgPair in relevantArgs)
            {
                // The key is matched lowercased, so "-Debug" works, while values keep their
                // original case.
                switch (nextArgPair[0].ToLowerInvariant())
                {
                    case Arguments.STANDALONE:
                    case Arguments.DEBUG:
                        _nodeConfig.CommandLine.RunAsStandalone.Set(true);
                        break;
                    case Arguments.SLAVE:
                        // Stores the flag name itself; its only use here is the obsolete-parameter
                        // warning after the loop.
                        _nodeConfig.CommandLine.SlaveArgument.Set(nextArgPair[0]);
                        break;
                    case Arguments.RECORD_COMMUNICATION:
                        _nodeConfig.CommandLine.RecordCommunication.Set(true);
                        break;
                    case Arguments.ENABLE_API_LOG_CONTEXT:
                        _nodeConfig.CommandLine.EnableApiLogContext.Set(true);
                        break;
                    case Arguments.ENABLE_TRACE_LOG:
                        var activeTraceLogFacilities = NodeConfigValueUtil.ParseMultipleArgsToEnum<TraceLogFacility>(nextArgPair).ToArray();
                        // An empty facility list leaves any earlier setting in place.
                        if (activeTraceLogFacilities.Length == 0) break;
                        _nodeConfig.CommandLine.ActiveTraceLogFacilities.Set(activeTraceLogFacilities);
                        break;
                    case Arguments.BOOTSTRAP:
                        // A bare "-bootstrap" means Install, and "=install" or "=uninstall" match
                        // case-insensitively. Any other or empty value leaves the Bootstrap
                        // setting unchanged.
                        if (nextArgPair.Length == 1) _nodeConfig.CommandLine.Bootstrap.Set(BootstrapMode.Install);
                        else if (nextArgPair.Length == 2 && !string.IsNullOrEmpty(nextArgPair[1]))
                            if (nextArgPair[1].Equals("install", StringComparison.OrdinalIgnoreCase)) _nodeConfig.CommandLine.Bootstrap.Set(BootstrapMode.Install);
                            else if (nextArgPair[1].Equals("uninstall", StringComparison.OrdinalIgnoreCase)) _nodeConfig.CommandLine.Bootstrap.Set(BootstrapMode.Uninstall);
                        break;
                }
            }

            // task event retrigger legacy behavior
            _nodeConfig.AppConfig.DisableLegacyTaskEventTriggerBehavior.ReadFromAppSettings(_appSettingsUtil, "DisableLegacyTaskEventTriggerBehavior");

            // load balancing legacy behavior
            _nodeConfig.AppConfig.DisableLegacyLoadBalancingBehavior.ReadFromAppSettings(_appSettingsUtil, "DisableLegacyLoadBalancingBehavior");

            // repository access timeout mechanism
            _nodeConfig.AppConfig.DisableRepositoryAccessTimeoutMechanism.ReadFromAppSettings(_appSettingsUtil, "DisableRepositoryAccessTimeoutMechanism");

            // These copy settings parsed in the loop above, so they must come after it.
            _restEngineGlobalParameters.RecordCommunication.FilePath = _logScope.QsLogManager.LogFilePath;
            _restEngineGlobalParameters.RecordCommunication.Enabled = _nodeConfig.CommandLine.RecordCommunication.Value;
            _restEngineGlobalParameters.EnableApiLogContext = _nodeConfig.CommandLine.EnableApiLogContext.Value;
            _nodeConfig.Log(_systemLog);

            foreach (var nextTraceLevel in _nodeConfig.CommandLine.ActiveTraceLogFacilities.Value) _traceLogger.Activate(nextTraceLevel);
            if (!string.IsNullOrEmpty(_nodeConfig.CommandLine.SlaveArgument.Value)) _logScope.System.Warn($"Parameter {_nodeConfig.CommandLine.SlaveArgument} is obsolete and not used anymore!");

            try
            {
                _logController.InitLogging();
                // Standalone runs Startup on this thread, where it blocks on the shutdown event.
                // As a service, Startup runs on a pool task so the caller returns promptly.
                if (_nodeConfig.IsStandalone.Value) Startup();
                else Task.Factory.StartNew(Startup).FailOnFaulted();
            }
            catch(Exception exception)
            {
                _logScope.System.Error("Error in Main", exception);
            }
        }

        internal void Startup()
        {
            Bootstrap();
            // Any explicit bootstrap mode ends the run here without creating or starting the
            // application.
            if (_nodeConfig.CommandLine.Bootstrap.Value != BootstrapMode.None)
            {
                Console.WriteLine("Bootstrap mode has terminated. Press ENTER to exit..");
                return;
            }

            try
            {
                _logScope.System.Info("Scheduler starting");

                // support weird services like Garvovex Replicate
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

                _application = _applicationProvider();
                Launch();

                // when running as standalone (console debugging-purpose), wait here for the shutdown event before closing the app
                if (_nodeConfig.IsStandalone.Value) _shutdownEvent.WaitOne();
            }
            catch (Exception exception)
            {
                _logScope.System.Error(exception.Message, exception);
            }
        }

        private void Bootstrap()
        {
            try
            {
                // Exceptions, such as the SecurityException for missing elevation, are written to
                // the console log and do not stop Startup, which then goes on according to the
                // mode alone.
                _bootstrapHandler.Bootstrap(_nodeConfig.CommandLine.Bootstrap.Value);
            }
            catch (Exception exception)
            {
                _logScope.System.Console(QSLogLevel.Error, "Fatal exception during bootstrap", exception);
            }
        }

        public void Stop()
        {
            try
            {
                // Blocks until the application has shut down. If that throws, the warning is
                // logged and the shutdown event stays unset.
                _application.Shutdown().Wait();
                
                _logScope.System.Info("Engine stopped. Scheduler stopped.");
                _shutdownEvent.Set();
            }
            catch (Exception exception)
            {
                _logScope.System.Warn("Error during shutdown.", exception);
            }
        }

        internal void Launch()
        {
            try
            {
                _application.Start().Wait();
            }
            catch (Exception exception)
            {
                // After logging and stopping, the finally block exits the process with code 0, so
                // a failed start never returns to Startup.
                try
                {
                    _logScope.System.Error("Startup sequence failed. Shutting down to avoid any inconsistent state. Please try to restart the Scheduler.", exception);
                    Stop();
                }
                finally
                {
                    Environment.Exit(default(int));
                }
            }
        }

        // "Main" service- and console command-line arguments
        public static class Arguments
        {
            public const string FLAG_CHARS = "-/";
            public const string STANDALONE = "standalone";
            public const string DEBUG = "debug";
            public const string SLAVE = "slave";
            public const string RECORD_COMMUNICATION = "record";
            public const string ENABLE_API_LOG_CONTEXT = "apilogcontext";
            public const string ENABLE_TRACE_LOG = "trace";
            public const string BOOTSTRAP = "bootstrap";

            /// <summary>
            /// Returns true and removes the first character when it is '-' or '/', e.g. "-debug"
            /// becomes "debug". Null, empty or unflagged input returns false and leaves arg
            /// unchanged.
            /// </summary>
            public static bool StripFlagChar(ref string arg)
            {
                if (string.IsNullOrEmpty(arg)) return false;
                var firstChar = arg[0];
                var result = FLAG_CHARS.Any(ch => ch == firstChar);
                if (result) arg = arg.Substring(1);
                return result;
            }
        }
    }
}
