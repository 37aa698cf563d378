/*
 * Prepares the host according to a BootstrapMode. An explicit mode prints product details when a
 * console exists and demands administrator rights, then installs or uninstalls. With no mode, the
 * install step still runs when the process is elevated. Installing means creating the performance
 * counter category and counters through PerformanceCounterPool.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Security.Privileges;
using Garvovex.Sense.Logging;
using Scheduler.Core;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Metrics;

namespace Scheduler.Bootstrap
{
    public class BootstrapHandler: IBootstrapHandler
    {
        private readonly ISystemPrivileges _systemPrivileges;
        private readonly PerformanceCounterPool _performanceCounterPool;
        private readonly ILogScope _log;

        public BootstrapHandler(ILogScope logScope, ISystemPrivileges systemPrivileges)
        {
            _systemPrivileges = systemPrivileges;
            // The log manager is handed over as a delegate, so it is read from the scope when the
            // pool asks for it rather than at construction.
            _performanceCounterPool = new PerformanceCounterPool(() => logScope.QsLogManager);
            _log = logScope.SubScope(GetType());
        }

        public void Bootstrap(BootstrapMode mode)
        {
            if (mode != BootstrapMode.None)
            {
                // not running as service, dump extended information and check elevated privileges
                if (ConsoleUtility.GotConsole())
                {
                    ConsoleUtility.ClearConsoleLine();
                    var fileInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
                    Console.WriteLine("{0} {1}", fileInfo.ProductName, fileInfo.ProductVersion);
                    Console.WriteLine(fileInfo.LegalCopyright);
                    Console.WriteLine("Running in bootstrap {0} mode.", mode.ToString().ToLower(CultureInfo.InvariantCulture));
                    Console.WriteLine("");
                }
                // A non-elevated explicit bootstrap stops here with SecurityException before any
                // counters are touched.
                if (!_systemPrivileges.IsAdministrator()) throw new SecurityException("Bootstrap mode has to be run with elevated privileges");
            }

            if (mode == BootstrapMode.Install) Install();
            else if (mode == BootstrapMode.Uninstall) Uninstall();
            // only default install if we are installed and are elevated
            else if (_systemPrivileges.IsAdministrator()) Install();
        }

        private void Install()
        {
            _log.System.Console(QSLogLevel.Info, "Creating performance counters..");
            // Runs for an explicit Install and, in no-bootstrap mode, on every elevated start.
            _performanceCounterPool.CategoryAndCountersSetup();
        }

        private void Uninstall()
        {
            // intentionally do not delete any setup-provided performance counters
        }
    }
}
