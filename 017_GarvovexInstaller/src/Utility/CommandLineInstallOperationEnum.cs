/*
 * The launch operations CommandLineManager can settle on for a run.
 */
namespace Garvovex.Installer.Utility
{
    public enum CommandLineInstallOperationEnum
    {
        Help,
        Ui,
        Install,
        Uninstall,
        Unpack,
        Incompatible
    }
}
