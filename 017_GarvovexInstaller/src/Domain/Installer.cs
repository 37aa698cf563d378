/*
 * Carries out an update described by an InstallManifest in the product's install folder. Install
 * stops the listed services and may first remove other recorded updates. It applies each
 * FileAction through a file operation manager that saves originals to a per-patch backup folder,
 * then records the applied actions in the registry and starts services. Uninstall passes the
 * recorded patch to the patch uninstaller between the same stop and start. UnpackPayload only
 * writes embedded payloads to a folder and touches neither services nor registry. Caught failures
 * return an InstallationResult, restarting the services this run stopped when the failure comes
 * after stopping them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using Garvovex.Installer.Utility.Messaging;

namespace Garvovex.Installer.Domain
{
    /// <summary>
    /// Applies, removes or unpacks the update. The update's services are stopped while files change; the
    /// ones that were running are started again afterwards, and all of them when startServices is set.
    /// Replaced and deleted files are saved under the common application data folder
    /// (Garvovex/Installer/Backup/{PatchCode}); a failed file change rolls back what was done.
    /// </summary>
    public class Installer
    {
        private readonly IServiceManager _serviceManager;
        private readonly IFileOperationManagerFactory _fileOperationManagerFactory;
        private readonly IRegistryManager _registryManager;
        private readonly ISystemDependencyManager _systemDependencyManager;
        private readonly IEmbeddedFileHelper _embeddedFileHelper;
        private readonly IWindowsInstallerWrapper _windowsInstallerWrapper;
        private readonly IMessageManager _messageManager;
        private readonly IPatchUninstaller _patchUninstaller;

        public Installer(IServiceManager serviceManager, IFileOperationManagerFactory fileOperationManagerFactory,
                         IRegistryManager registryManager, ISystemDependencyManager systemDependencyManager,
                         IEmbeddedFileHelper embeddedFileHelper, IWindowsInstallerWrapper windowsInstallerWrapper,
                         IMessageManager messageManager, IPatchUninstaller patchUninstaller)
        {
            _serviceManager = serviceManager;
            _fileOperationManagerFactory = fileOperationManagerFactory;
            _registryManager = registryManager;
            _systemDependencyManager = systemDependencyManager;
            _embeddedFileHelper = embeddedFileHelper;
            _windowsInstallerWrapper = windowsInstallerWrapper;
            _messageManager = messageManager;
            _patchUninstaller = patchUninstaller;
        }

        public InstallationResult Install(InstallManifest manifest, bool hasUi, bool startServices, bool uninstallOldPatch)
        {
            var installLocation = _windowsInstallerWrapper.GetInstallLocation(manifest.ProductCode);
            var serviceNames = manifest.Services.Select(x => x.Name).ToList();

            List<string> stoppedServices;
            try
            {
                // The returned list holds the services this call stopped; it is what failure paths
                // restart, and what the final start uses when startServices is false.
                stoppedServices = _serviceManager.StopServices(serviceNames);
            }
            catch (Exception e)
            {
                // Returns before any file or registry change is made.
                return Failed(string.Format(CommonStrings.SERVICE_STOP_FAILED_MESSAGE, string.Join(", ", serviceNames), e.Message));
            }

            if (uninstallOldPatch)
            {
                try
                {
                    // The update's own code is left out; each remaining record is handed to the
                    // patch uninstaller in registry order, and an exception ends the loop with
                    // earlier removals already done.
                    foreach (var oldPatch in _registryManager.GetInstalledPatches(manifest.ProductCode).Where(p => !string.Equals(p.PatchCode, manifest.PatchCode, StringComparison.OrdinalIgnoreCase)))
                        _patchUninstaller.Uninstall(oldPatch);
                }
                catch (Exception e)
                {
                    _serviceManager.StartServices(stoppedServices);
                    return Failed(string.Format(CommonStrings.UNINSTALL_FAILED_MESSAGE, e.Message));
                }
            }

            // Keyed by patch code, so each update's saved originals live in their own folder and
            // can be found again from its registry record.
            var backupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                          "Garvovex", "Installer", "Backup", manifest.PatchCode);
            var fileOperationManager = _fileOperationManagerFactory.Create(installLocation, backupPath);
            try
            {
                // Actions run in manifest order; on an exception Rollback undoes the ones applied
                // so far before services are restarted.
                foreach (var fileAction in manifest.FileActions)
                {
                    Logger.AppendToLog(fileAction.Action + " " + fileAction.Target);
                    fileOperationManager.Apply(fileAction, _embeddedFileHelper);
                }
            }
            catch (Exception e)
            {
                Logger.AppendToLog(e.Message);
                fileOperationManager.Rollback();
                _serviceManager.StartServices(stoppedServices);
                return Failed(string.Format(CommonStrings.FILE_OPERATION_FAILED_MESSAGE, e.Message));
            }

            // The record is written only after every file action succeeded, and it is what
            // Uninstall later finds by patch code; Files takes the manager's list of applied
            // actions.
            _registryManager.RegisterPatch(new InstalledPatch
            {
                ProductCode = manifest.ProductCode,
                PatchCode = manifest.PatchCode,
                DisplayName = manifest.DisplayName,
                Version = manifest.Version,
                InstallLocation = installLocation,
                BackupPath = backupPath,
                Files = fileOperationManager.AppliedActions
            }, manifest.ProductBaseName);

            // Example: services A and B listed, only A running: stoppedServices is [A];
            // startServices false restarts A, true starts both A and B.
            return StartServices(startServices ? serviceNames : stoppedServices);
        }

        public InstallationResult Uninstall(InstallManifest manifest, bool hasUi, bool startServices)
        {
            // Removal uses the registry record, so its install location, backup folder and file
            // list come from install time rather than from this manifest.
            var patch = _registryManager.GetInstalledPatches(manifest.ProductCode).FirstOrDefault(p => string.Equals(p.PatchCode, manifest.PatchCode, StringComparison.OrdinalIgnoreCase));
            if (patch == null)
                return Failed(string.Format(CommonStrings.UPDATE_NOT_INSTALLED_MESSAGE, manifest.DisplayName));

            var serviceNames = manifest.Services.Select(x => x.Name).ToList();
            List<string> stoppedServices;
            try
            {
                stoppedServices = _serviceManager.StopServices(serviceNames);
            }
            catch (Exception e)
            {
                return Failed(string.Format(CommonStrings.SERVICE_STOP_FAILED_MESSAGE, string.Join(", ", serviceNames), e.Message));
            }

            try
            {
                _patchUninstaller.Uninstall(patch);
            }
            catch (Exception e)
            {
                _serviceManager.StartServices(stoppedServices);
                return Failed(string.Format(CommonStrings.UNINSTALL_FAILED_MESSAGE, e.Message));
            }

            // Same choice as in Install: every listed service, or only the ones this call stopped.
            return StartServices(startServices ? serviceNames : stoppedServices);
        }

        public InstallationResult UnpackPayload(InstallManifest manifest, string unpackPath)
        {
            // A null or empty folder is refused before any payload is written.
            if (string.IsNullOrEmpty(unpackPath))
                return Failed(CommonStrings.UNPACK_FOLDER_MISSING_MESSAGE);

            try
            {
                // Actions without a Source have no embedded payload to write, so they are skipped.
                foreach (var fileAction in manifest.FileActions.Where(x => !string.IsNullOrEmpty(x.Source)))
                {
                    // Backslashes in Target become the current separator; example: "bin\app.dll"
                    // is written as unpackPath/bin/app.dll where the separator is '/'.
                    var target = Path.Combine(unpackPath, fileAction.Target.Replace('\\', Path.DirectorySeparatorChar));
                    Logger.AppendToLog("Unpacking " + target);
                    _embeddedFileHelper.WriteToFile(fileAction.Source, target);
                }
            }
            catch (Exception e)
            {
                // Files written before the exception stay in the unpack folder.
                return Failed(string.Format(CommonStrings.UNPACK_FAILED_MESSAGE, e.Message));
            }
            return new InstallationResult { Success = true };
        }

        /// <summary>Files are in place by now, so a service that does not start gives a warning.</summary>
        private InstallationResult StartServices(List<string> serviceNames)
        {
            // StartServices returns the names that did not start; any of them turns the result
            // into a warning instead of a success.
            var notStarted = _serviceManager.StartServices(serviceNames);
            if (notStarted.Count != 0)
                return new InstallationResult
                {
                    Success = false,
                    Warning = true,
                    ErrorMessage = string.Format(CommonStrings.SERVICES_NOT_STARTED_MESSAGE, string.Join(", ", notStarted))
                };
            return new InstallationResult { Success = true };
        }

        private static InstallationResult Failed(string message)
        {
            // Warning stays false, which marks a hard failure rather than the services-not-started
            // warning.
            return new InstallationResult { Success = false, ErrorMessage = message };
        }
    }
}
