/*
 * Exception raised for task store errors, with the usual constructors and the serialization
 * constructor that [Serializable] needs to rebuild it from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Scheduler.Master.Task
{
    
    [Serializable]
    public class TaskStoreException : Exception
    {
        public TaskStoreException() { }
        public TaskStoreException(string message) : base(message) { }
        public TaskStoreException(string message, Exception innerException) : base(message, innerException) { }
        protected TaskStoreException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
