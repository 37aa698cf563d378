/*
 * One log sink: where it writes, and how to add a message.
 */
namespace Garvovex.Installer.Utility.Logging
{
    public interface ILogger
    {
        string LogPath { get; }
        void AppendToLog(string message);
    }
}
