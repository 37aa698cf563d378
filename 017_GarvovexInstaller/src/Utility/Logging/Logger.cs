/*
 * Static log front shared by the whole process: SetLogger chooses the ILogger, and every call
 * locks Sync, so writes and swaps never interleave. Until a logger is set, messages are dropped
 * and GetLogPath returns null.
 */
namespace Garvovex.Installer.Utility.Logging
{
    /// <summary>The installer's one log; messages go to the logger last set.</summary>
    public static class Logger
    {
        private static readonly object Sync = new object();
        private static ILogger _logger;

        public static void SetLogger(ILogger logger)
        {
            lock (Sync)
                _logger = logger;
        }

        public static void AppendToLog(string message)
        {
            lock (Sync)
            {
                if (_logger != null)
                    _logger.AppendToLog(message);
            }
        }

        public static string GetLogPath()
        {
            lock (Sync)
                return _logger == null ? null : _logger.LogPath;
        }
    }
}
