/*
 * Thrown by Executor.Start when the task is not enabled; ExecutionManager.Start catches it and
 * reports a task failure to the master. It provides the standard exception constructors, including
 * the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace Scheduler.Slave.Execution
{
    [Serializable]
    public class TaskDisabledException : Exception
    {
        public TaskDisabledException()
        {
        }

        public TaskDisabledException(string message) : base(message)
        {
        }

        public TaskDisabledException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected TaskDisabledException(SerializationInfo info, StreamingContext streamingContext) : base(info, streamingContext)
        {
        }
    }
}
