/*
 * Contract for turning raw program arguments into a CommandlineConfiguration.
 */
namespace Garvovex.Installer.Utility.Interfaces
{
    public interface ICommandLineManager
    {
        CommandlineConfiguration HandleCommandLine(string[] arguments);
    }
}
