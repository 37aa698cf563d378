/*
 * Decides from the Windows Installer product data and the update records in the registry whether a
 * manifest's update may be installed or removed. Refusals come back as an invalid
 * InstallConfiguration carrying a localized message. The install checks run in a fixed order and
 * the first failure wins: product present, version equal to the baseline, install folder existing,
 * this update not recorded, and no recorded update of equal or higher version. ValidateUiInstall
 * picks the direction by whether this update's patch code is recorded.
 */
using System;
using System.Linq;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Domain.Interfaces;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Domain
{
    /// <summary>
    /// An update installs on the baseline version of its product, in an existing install folder, when
    /// neither it nor a newer update is installed; older updates are removed first. It uninstalls when it
    /// is installed. The UI offers removal when the update is installed, else installation.
    /// </summary>
    public class InstallValidator : IInstallValidator
    {
        private readonly IWindowsInstallerWrapper _windowsInstallerWrapper;
        private readonly IRegistryManager _registryManager;
        private readonly IFileSystemManager _fileSystemManager;

        public InstallValidator(IWindowsInstallerWrapper windowsInstallerWrapper, IRegistryManager registryManager, IFileSystemManager fileSystemManager)
        {
            _windowsInstallerWrapper = windowsInstallerWrapper;
            _registryManager = registryManager;
            _fileSystemManager = fileSystemManager;
        }

        public InstallConfiguration ValidateInstall(InstallManifest manifest)
        {
            // A null version is taken to mean the product is not installed.
            var installedVersion = _windowsInstallerWrapper.GetProductVersion(manifest.ProductCode);
            if (installedVersion == null)
                return Invalid(InstallOperation.Install, string.Format(CommonStrings.PRODUCT_NOT_INSTALLED_MESSAGE, manifest.BaselineDisplayName));

            // Plain string comparison, so "1.2" and "1.2.0" count as a mismatch.
            if (installedVersion != manifest.BaselineVersion)
                return Invalid(InstallOperation.Install, string.Format(CommonStrings.BASELINE_MISMATCH_MESSAGE,
                    manifest.BaselineDisplayName, manifest.BaselineVersion, installedVersion));

            var installLocation = _windowsInstallerWrapper.GetInstallLocation(manifest.ProductCode);
            if (!_fileSystemManager.DirectoryExists(installLocation))
                return Invalid(InstallOperation.Install, string.Format(CommonStrings.INSTALL_FOLDER_MISSING_MESSAGE, installLocation));

            var patches = _registryManager.GetInstalledPatches(manifest.ProductCode);
            // Patch codes are compared ignoring case, here and in IsInstalled.
            if (patches.Any(p => string.Equals(p.PatchCode, manifest.PatchCode, StringComparison.OrdinalIgnoreCase)))
                return Invalid(InstallOperation.Install, string.Format(CommonStrings.ALREADY_INSTALLED_MESSAGE, manifest.DisplayName));

            // System.Version parsing throws on a recorded or manifest version it cannot read;
            // example: recorded 2.1.0 against manifest 2.0.5 refuses, recorded 2.0.5 against 2.1.0
            // passes, and an equal version with another code also refuses.
            var newer = patches.FirstOrDefault(p => new Version(p.Version) >= new Version(manifest.Version));
            if (newer != null)
                return Invalid(InstallOperation.Install, string.Format(CommonStrings.NEWER_UPDATE_INSTALLED_MESSAGE, newer.DisplayName, newer.Version));

            // Every recorded update is older by this point, so any record at all asks the
            // Installer to remove them before applying files.
            return new InstallConfiguration
            {
                InstallOperation = InstallOperation.Install,
                IsValid = true,
                UninstallOldPatch = patches.Any()
            };
        }

        public InstallConfiguration ValidateUninstall(InstallManifest manifest)
        {
            if (!IsInstalled(manifest))
                return Invalid(InstallOperation.Uninstall, string.Format(CommonStrings.UPDATE_NOT_INSTALLED_MESSAGE, manifest.DisplayName));

            return new InstallConfiguration { InstallOperation = InstallOperation.Uninstall, IsValid = true };
        }

        public InstallConfiguration ValidateUiInstall(InstallManifest manifest)
        {
            // Only the recorded patch code chooses the direction; a recorded update goes to
            // removal without any of the install checks.
            return IsInstalled(manifest) ? ValidateUninstall(manifest) : ValidateInstall(manifest);
        }

        private bool IsInstalled(InstallManifest manifest)
        {
            // Reads the registry on each call; ValidateUiInstall choosing removal reads it twice.
            return _registryManager.GetInstalledPatches(manifest.ProductCode).Any(p => string.Equals(p.PatchCode, manifest.PatchCode, StringComparison.OrdinalIgnoreCase));
        }

        private static InstallConfiguration Invalid(InstallOperation operation, string message)
        {
            return new InstallConfiguration { InstallOperation = operation, IsValid = false, Message = message };
        }
    }
}
