// Stand-in for the Windows service control manager, which this machine lacks. Services are kept where
// Windows keeps their configuration, HKLM\SYSTEM\CurrentControlSet\Services\<name> (DisplayName,
// ImagePath, Start: 2 automatic, 3 manual, 4 disabled), in Mono's registry; the stand-in keeps the
// current state there too, in the value "StandInState". Starting or stopping changes that state only:
// no service program is run.
using System;
using Microsoft.Win32;

namespace ServiceControl
{
    public enum ServiceState
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public enum ServiceStartType
    {
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public class ServiceControlException : Exception
    {
        public ServiceControlException(string message) : base(message) { }
    }

    public static class ServiceControlManager
    {
        public const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private const string StateValue = "StandInState";

        public static void CreateService(string name, string displayName, string imagePath, ServiceStartType startType)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ServicesKey + @"\" + name))
            {
                key.SetValue("DisplayName", displayName ?? name);
                key.SetValue("ImagePath", imagePath ?? string.Empty);
                key.SetValue("Start", (int)startType, RegistryValueKind.DWord);
                key.SetValue("Type", 16, RegistryValueKind.DWord);
                key.SetValue(StateValue, ServiceState.Stopped.ToString());
            }
        }

        public static void DeleteService(string name)
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + @"\" + name, false);
        }

        public static bool ServiceExists(string name)
        {
            using (var key = OpenService(name, false))
                return key != null;
        }

        public static ServiceState QueryServiceStatus(string name)
        {
            using (var key = OpenExisting(name, false))
                return (ServiceState)Enum.Parse(typeof(ServiceState), Convert.ToString(key.GetValue(StateValue, "Stopped")));
        }

        public static void ChangeStartType(string name, ServiceStartType startType)
        {
            using (var key = OpenExisting(name, true))
                key.SetValue("Start", (int)startType, RegistryValueKind.DWord);
        }

        public static void StartService(string name)
        {
            using (var key = OpenExisting(name, true))
            {
                if (Convert.ToInt32(key.GetValue("Start", 3)) == (int)ServiceStartType.Disabled)
                    throw new ServiceControlException("The service " + name + " cannot be started because it is disabled.");
                if (QueryServiceStatus(name) == ServiceState.Running)
                    throw new ServiceControlException("An instance of the service " + name + " is already running.");
                key.SetValue(StateValue, ServiceState.Running.ToString());
            }
        }

        public static void StopService(string name)
        {
            using (var key = OpenExisting(name, true))
            {
                if (QueryServiceStatus(name) == ServiceState.Stopped)
                    throw new ServiceControlException("The service " + name + " has not been started.");
                key.SetValue(StateValue, ServiceState.Stopped.ToString());
            }
        }

        private static RegistryKey OpenService(string name, bool writable)
        {
            return Registry.LocalMachine.OpenSubKey(ServicesKey + @"\" + name, writable);
        }

        private static RegistryKey OpenExisting(string name, bool writable)
        {
            var key = OpenService(name, writable);
            if (key == null)
                throw new ServiceControlException("The specified service " + name + " does not exist as an installed service.");
            return key;
        }
    }
}
