// Stand-in for the maker's shared framework: the communication trace, a line per WebSocket frame
// read or sent, written to a text writer when one is given.
using System;
using System.Globalization;
using System.IO;

namespace Garvovex.Sense.Communication.Log
{
    public interface ICommLogManager
    {
        bool IsEnabled { get; }

        void Log(string message);
    }

    public class CommLogManager : ICommLogManager
    {
        private readonly TextWriter _writer;

        /// <param name="writer">Where the trace goes; without one nothing is traced.</param>
        public CommLogManager(TextWriter writer = null)
        {
            _writer = writer == null ? null : TextWriter.Synchronized(writer);
        }

        public bool IsEnabled => _writer != null;

        public void Log(string message)
        {
            _writer?.WriteLine(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message);
        }
    }
}
