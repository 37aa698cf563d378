/*
 * Exception with the four standard constructors, including the protected serialization one;
 * Execution throws it, wrapping the node's error, when starting or stopping at a node fails.
 */
using System;
using System.Runtime.Serialization;

namespace Scheduler.Master.Executor
{
    [Serializable]
    public class ExecutionException : Exception
    {
        public ExecutionException()
        {
        }

        public ExecutionException(string message) : base(message)
        {
        }

        public ExecutionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ExecutionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
