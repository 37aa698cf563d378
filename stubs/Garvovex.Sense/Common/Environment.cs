// Stand-in for the maker's shared framework: the service's folders, privileges, console helpers and
// hardware information of the machine.
using System;
using System.Configuration;
using System.IO;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;

namespace Garvovex.Sense.IO
{
    public interface ISystemFolderInformation
    {
        string GetLogFolder();
        string GetSchedulerFolder();
        string GetRepositoryFolder();
    }

    /// <summary>The product's data folder: app setting "ProgramDataFolder", else the environment variable
    /// GARVOVEX_SENSE_PROGRAMDATA, else ~/.local/share/Garvovex/Sense.</summary>
    public class SystemFolderInformation : ISystemFolderInformation
    {
        private string Root =>
            ConfigurationManager.AppSettings["ProgramDataFolder"] ??
            Environment.GetEnvironmentVariable("GARVOVEX_SENSE_PROGRAMDATA") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garvovex", "Sense");

        public string GetLogFolder() => Path.Combine(Root, "Log");
        public string GetSchedulerFolder() => Path.Combine(Root, "Scheduler");
        public string GetRepositoryFolder() => Path.Combine(Root, "Repository");
    }
}

namespace Garvovex.Sense.Common.Security.Privileges
{
    public interface ISystemPrivileges
    {
        bool IsAdministrator();
    }

    /// <summary>Administrator means root (uid 0) on Unix, an elevated administrator on Windows.</summary>
    public class SystemPrivileges : ISystemPrivileges
    {
        public bool IsAdministrator()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return Environment.UserName == "root";
            }
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
    }
}

namespace Garvovex.Sense.Common.Security.Logging
{
    /// <summary>Makes the log folder readable by the service account only.</summary>
    public interface ISetupLogFileSecurityAlgorithms
    {
    }

    public class SetupLogFileSecurityAlgorithms : ISetupLogFileSecurityAlgorithms
    {
        public SetupLogFileSecurityAlgorithms(IQSLogManager logManager)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix && Directory.Exists(logManager.LogFilePath))
            {
                System.Diagnostics.Process.Start("chmod", "700 \"" + logManager.LogFilePath + "\"")?.WaitForExit();
            }
        }
    }
}

namespace Garvovex.Sense.Common
{
    public static class ConsoleUtility
    {
        public static bool GotConsole()
        {
            try
            {
                return !Console.IsOutputRedirected || Environment.UserInteractive;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public static void ClearConsoleLine(int line = -1)
        {
            if (Console.IsOutputRedirected) return;
            if (line >= 0) Console.SetCursorPosition(0, line);
            Console.Write("\r" + new string(' ', Math.Max(0, Console.WindowWidth - 1)) + "\r");
        }
    }
}

namespace Garvovex.Sense.Common.Logging
{
    public enum GarvovexService
    {
        Repository,
        Proxy,
        Scheduler,
        Engine
    }

}

namespace Garvovex.Sense.Common.Monitoring
{
    /// <summary>Logs the machine's processors, memory and operating system to the service log.</summary>
    public class HardwareInfo
    {
        private readonly IQSLogManager _logManager;
        private readonly ILogMaster _logMaster;

        public HardwareInfo(IQSLogManager logManager, ILogMaster logMaster)
        {
            _logManager = logManager;
            _logMaster = logMaster;
        }

        public void LogHardwareInformation(UseCase useCase, GarvovexService service)
        {
            var message = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} on {1}: {2} processors, OS {3}, 64-bit process {4}, CLR {5}",
                service, Environment.MachineName, Environment.ProcessorCount, Environment.OSVersion, Environment.Is64BitProcess, Environment.Version);
            _logMaster.AddServiceLogging(_logManager, GetType(), QSLogLevel.Info, null, null, null, "Hardware information", useCase, 0, "Success", message, null);
        }
    }

}
