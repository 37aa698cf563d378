/*
 * Exception for when no slave can be found to run a task, carrying a short message beside the full
 * one.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Scheduler.Master.Executor
{
    [Serializable]
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class NoExecutorFoundException : Exception
    {
        /// <summary>
        /// Marked NonSerialized, so the short message is not part of the serialized data.
        /// </summary>
        [NonSerialized]
        private readonly string _shortMessage;

        public NoExecutorFoundException(string message, string shortMessage)
            : base(message)
        {
            _shortMessage = shortMessage;
        }

        public string ShortMessage
        {
            get { return _shortMessage; }
        }
    }
}
