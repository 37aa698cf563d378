/*
 * Exception that pairs the full message with a short message and a numeric result code. Both are
 * set once in the constructor and exposed read-only, in the same shape as
 * AppNotExecutableException.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Scheduler.Master.Executor
{
    [Serializable]
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class ExecutorEligibilityException : Exception
    {
        [NonSerialized]
        
        private readonly string _shortMessage;
        
        [NonSerialized]
        private readonly int _resultCode;

        public ExecutorEligibilityException(string message, string shortMessage, int resultCode) : base(message)
        {
            _shortMessage = shortMessage;
            _resultCode = resultCode;
        }

        public string ShortMessage => _shortMessage;
        public int ResultCode => _resultCode;
    }
}
