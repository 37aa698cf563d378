/*
 * Which of the three tasks the installer runs for a package.
 */
namespace Garvovex.Installer.Domain.Entity
{
    public enum InstallOperation
    {
        Install,
        Uninstall,
        Unpack
    }
}
