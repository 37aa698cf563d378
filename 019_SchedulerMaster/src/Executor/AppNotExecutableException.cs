/*
 * Exception for an app that cannot be executed, carrying a short message and a numeric result code
 * alongside the full message. No serialization constructor is declared, hence the CA1032
 * suppression.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Scheduler.Master.Executor
{
    [Serializable]
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class AppNotExecutableException : Exception
    {
        [NonSerialized]
        private readonly string _shortMessage;
        [NonSerialized]
        private readonly int _resultCode;

        public AppNotExecutableException(string message, string shortMessage, int resultCode) : base(message)
        {
            _shortMessage = shortMessage;
            _resultCode = resultCode;
        }

        public string ShortMessage => _shortMessage;
        public int ResultCode => _resultCode;
    }
}
