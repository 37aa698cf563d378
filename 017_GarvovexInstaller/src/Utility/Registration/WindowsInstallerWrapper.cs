using Garvovex.Installer.Utility.Interfaces;
using WindowsInstaller;

namespace Garvovex.Installer.Utility.Registration
{
    /// <summary>
    /// Asks Windows Installer about the installed product. A product whose package set no
    /// InstallLocation may still list one in its Uninstall entry, which is read instead.
    /// </summary>
    public class WindowsInstallerWrapper : IWindowsInstallerWrapper
    {
        private readonly IRegistryManager _registryManager;

        public WindowsInstallerWrapper(IRegistryManager registryManager)
        {
            _registryManager = registryManager;
        }

        public string GetProductVersion(string productCode)
        {
            return Msi.GetProductInfo(productCode, Msi.VersionStringProperty);
        }

        public string GetInstallLocation(string productCode)
        {
            var location = Msi.GetProductInfo(productCode, Msi.InstallLocationProperty);
            if (string.IsNullOrEmpty(location))
                location = _registryManager.GetLocalMachineValue(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode, "InstallLocation") as string;
            return location;
        }
    }
}
