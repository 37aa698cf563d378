/*
 * Thrown by ExecutionManager.Start when the task factory returns no task, and caught there to be
 * reported to the master as a failure. It provides the standard exception constructors, including
 * the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace Scheduler.Slave.Execution
{
    [Serializable]
    public class TaskNotFoundException : Exception
    {
        public TaskNotFoundException()
        {
        }

        public TaskNotFoundException(string message) : base(message)
        {
        }

        public TaskNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected TaskNotFoundException(SerializationInfo info, StreamingContext streamingContext) : base(info, streamingContext)
        {
        }
    }
}
