namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IWindowsInstallerWrapper
    {
        /// <summary>Null when the product is not installed.</summary>
        string GetProductVersion(string productCode);
        string GetInstallLocation(string productCode);
    }
}
