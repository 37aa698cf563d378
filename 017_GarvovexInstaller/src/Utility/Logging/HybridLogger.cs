using System;
using System.IO;

namespace Garvovex.Installer.Utility.Logging
{
    /// <summary>
    /// Logs to the console and to a file: by default a new file in the temp folder; a given path that is
    /// a folder gets that file name in it, any other path is the file. The file is created here, so a
    /// path that cannot be written fails in the constructor.
    /// </summary>
    public class HybridLogger : ILogger
    {
        private readonly string _logPath;

        public HybridLogger() : this(Path.GetTempPath())
        {
        }

        public HybridLogger(string logPath)
        {
            _logPath = Directory.Exists(logPath)
                ? Path.Combine(logPath, string.Format("Garvovex.Installer_{0:yyyyMMdd_HHmmss}.log", DateTime.Now))
                : Path.GetFullPath(logPath);
            File.AppendAllText(_logPath, string.Empty);
        }

        public string LogPath
        {
            get { return _logPath; }
        }

        public void AppendToLog(string message)
        {
            Console.WriteLine(message);
            File.AppendAllText(_logPath, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, message, Environment.NewLine));
        }
    }
}
