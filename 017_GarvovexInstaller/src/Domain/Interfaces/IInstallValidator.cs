/*
 * Contract that turns an install manifest into a configuration for a silent install, an uninstall
 * or a UI install.
 */
using Garvovex.Installer.Domain.Entity;

namespace Garvovex.Installer.Domain.Interfaces
{
    public interface IInstallValidator
    {
        InstallConfiguration ValidateInstall(InstallManifest manifest);
        InstallConfiguration ValidateUninstall(InstallManifest manifest);
        InstallConfiguration ValidateUiInstall(InstallManifest manifest);
    }
}
