/*
 * Timeout exception thrown by RetryingTaskExecutor once both its time and repetition limits are
 * used up, with the usual set of constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Scheduler.Monitoring.Util
{
    [Serializable]
    public class ExecutionTimeoutException : TimeoutException
    {
        public ExecutionTimeoutException()
        {
        }

        public ExecutionTimeoutException(string message)
            : base(message)
        {
        }

        public ExecutionTimeoutException(string message, Exception innerException) :
            base(message, innerException)
        {
        }

        /// <summary>
        /// Used when the exception is deserialized.
        /// </summary>
        protected ExecutionTimeoutException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
