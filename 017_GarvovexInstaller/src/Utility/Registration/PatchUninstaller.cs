using System.IO;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Utility.Registration
{
    /// <summary>
    /// Removes an applied update from its registry record alone, so an older update can be removed
    /// without its package.
    /// </summary>
    public class PatchUninstaller : IPatchUninstaller
    {
        private readonly IRegistryManager _registryManager;

        public PatchUninstaller(IRegistryManager registryManager)
        {
            _registryManager = registryManager;
        }

        public void Uninstall(InstalledPatch patch)
        {
            Logger.AppendToLog("Removing " + patch.DisplayName + " version " + patch.Version);
            new FileOperationManager(patch.InstallLocation, patch.BackupPath, patch.Files).Rollback();
            if (Directory.Exists(patch.BackupPath))
                Directory.Delete(patch.BackupPath, true);
            _registryManager.UnregisterPatch(patch.ProductCode, patch.PatchCode);
        }
    }
}
