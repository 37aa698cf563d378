/*
 * Result of parsing the command line; the path properties stay null unless their options appear.
 */
namespace Garvovex.Installer.Utility
{
    public class CommandlineConfiguration
    {
        public CommandLineInstallOperationEnum LaunchOperation { get; set; }
        public bool StartServices { get; set; }
        public string LogPath { get; set; }
        public string UnpackPath { get; set; }
    }
}
