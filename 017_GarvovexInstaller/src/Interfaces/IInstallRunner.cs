/*
 * Two-step contract: Initialize with the arguments, then Run for the exit code.
 */
namespace Garvovex.Installer.Interfaces
{
    public interface IInstallRunner
    {
        void Initialize(string[] commandLineArguments);
        int Run();
    }
}
