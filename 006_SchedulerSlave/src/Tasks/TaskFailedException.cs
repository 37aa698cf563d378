using System;
using System.Runtime.Serialization;

namespace Scheduler.Slave.Tasks
{
    /// <summary>
    /// Thrown when a task, for any reason can not be completed.
    /// </summary>
    [Serializable]
    public class TaskFailedException : Exception
    {
        /// <inheritdoc />
        public TaskFailedException()
        { }
        /// <inheritdoc />
        public TaskFailedException(string message) : base(message)
        { }
        /// <inheritdoc />
        public TaskFailedException(string message, Exception innerException) : base (message, innerException)
        { }
        /// <inheritdoc />
        protected TaskFailedException(SerializationInfo info, StreamingContext streamingContext) : base(info, streamingContext)
        { }
    }
}
