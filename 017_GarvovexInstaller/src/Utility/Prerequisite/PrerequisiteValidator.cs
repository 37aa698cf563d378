/*
 * Produces ValidationMessageEntity lists for two checks: other processes that must be closed, and
 * services the update depends on. Process data comes through ISystemDependencyManager and service
 * state through IRegistryManager, so neither check reads the machine directly. Both checks return
 * an empty list when nothing blocks the update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility.Prerequisite
{
    /// <summary>
    /// What must change on the machine before the update can run: no Windows Installer setup and no other
    /// instance of this installer may be running, and each of the update's services must be installed
    /// and not disabled (read from the services' registry entries).
    /// </summary>
    public class PrerequisiteValidator : IPrerequisiteValidator
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        /// <summary>
        /// A service's registry Start value of 4 means disabled; any other value passes the check.
        /// </summary>
        private const int DisabledStartType = 4;
        private const string WindowsInstallerProcessName = "msiexec";

        private readonly IRegistryManager _registryManager;
        private readonly ISystemDependencyManager _systemDependencyManager;

        public PrerequisiteValidator(IRegistryManager registryManager, ISystemDependencyManager systemDependencyManager)
        {
            _registryManager = registryManager;
            _systemDependencyManager = systemDependencyManager;
        }

        public List<ValidationMessageEntity> DetectRiskyProcesses()
        {
            var current = _systemDependencyManager.CurrentProcess;
            var messages = new List<ValidationMessageEntity>();

            // Checking the current process name catches a second copy of this installer; the Id
            // filter leaves out the running process itself.
            foreach (var name in new[] { WindowsInstallerProcessName, current.ProcessName })
            {
                // Each matching process adds its own message, so two other open setups give two
                // messages with different Ids.
                foreach (var process in _systemDependencyManager.GetProcessesByName(name).Where(p => p.Id != current.Id))
                {
                    messages.Add(new ValidationMessageEntity
                    {
                        Type = ValidationMessageType.Process,
                        Subject = name,
                        Message = string.Format(CommonStrings.RISKY_PROCESS_MESSAGE, name, process.Id)
                    });
                }
            }
            return messages;
        }

        public List<ValidationMessageEntity> DoServiceStateValidation(List<string> serviceNames)
        {
            var messages = new List<ValidationMessageEntity>();
            foreach (var name in serviceNames)
            {
                // Null means the service key or its Start value is missing, and that is reported
                // as not installed.
                var startType = _registryManager.GetLocalMachineValue(ServicesKey + name, "Start");
                string message = null;
                if (startType == null)
                    message = CommonStrings.SERVICE_NOT_INSTALLED_MESSAGE;
                else if (Convert.ToInt32(startType) == DisabledStartType)
                    message = CommonStrings.SERVICE_DISABLED_MESSAGE;

                // Example: a Start value of 2 adds nothing, while 4 adds a Service message reading
                // "The service X is disabled." for service X.
                if (message != null)
                    messages.Add(new ValidationMessageEntity
                    {
                        Type = ValidationMessageType.Service,
                        Subject = name,
                        Message = string.Format(message, name)
                    });
            }
            return messages;
        }
    }
}
