using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security;
using Proxy.Core;
using Proxy.Monitoring;
using Proxy.Util;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Security.Privileges;
using Garvovex.Sense.Logging;

namespace Proxy.Bootstrap
{
    public class BootstrapHandler : IBootstrapHandler
    {
        private readonly IProxyPerformanceCounterPool _performanceCounterPool;
        private readonly ISystemPrivileges _systemPrivileges;
        private readonly IQSLog _systemLog;

        /// <summary>
        /// Resolves to BootstrapHandler when the type loads and is used as the logger's source
        /// type.
        /// </summary>
        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;

        public BootstrapHandler(IProxyPerformanceCounterPool performanceCounterPool, IQSLogManager logManager, ISystemPrivileges systemPrivileges)
        {
            _performanceCounterPool = performanceCounterPool;
            _systemPrivileges = systemPrivileges;
            _systemLog = logManager.GetLogger(Facility.Configuration, _declaringType);
        }

        public void Bootstrap()
        {
            if (QPSMain.BootstrapMode != BootstrapMode.None)
            {
                if (ConsoleUtility.GotConsole())
                {
                    ConsoleUtility.ClearConsoleLine(0);

                    var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
                    Console.WriteLine("{0} {1}", fvi.ProductName, fvi.ProductVersion);
                    Console.WriteLine(fvi.LegalCopyright);
                    Console.WriteLine("Running in bootstrap {0} mode.", QPSMain.BootstrapMode.ToString().ToLower(CultureInfo.InvariantCulture));
                    Console.WriteLine("");
                }

                // This check runs after the banner, so the version text is printed even when the
                // process then fails with SecurityException.
                if (!_systemPrivileges.IsAdministrator())
                {
                    throw new SecurityException("Bootstrap mode has to be run with elevated privileges");
                }
            }

            switch (QPSMain.BootstrapMode)
            {
                case BootstrapMode.Install:
                    Install();
                    break;
                case BootstrapMode.Uninstall:
                    Uninstall();
                    break;
                // Reached for BootstrapMode.None and for any other mode value. Here a missing
                // administrator right is not an error; it only skips creating the counters.
                default:
                    if (_systemPrivileges.IsAdministrator())
                    {
                        Install();
                    }
                    break;
            }
        }

        public bool IsInBootstrapMode()
        {
            return QPSMain.BootstrapMode != BootstrapMode.None;
        }

        void Install()
        {
            _systemLog.LogConsole(QSLogLevel.Info, () => "Creating performance counters..");
            _performanceCounterPool.CreatePerformanceCounters();
        }

        private void Uninstall()
        {

        }
    }
}
