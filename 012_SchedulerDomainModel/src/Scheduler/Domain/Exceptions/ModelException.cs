/*
 * Exception for domain model errors offering the usual message and inner-exception constructors,
 * plus a protected one that rebuilds the exception from SerializationInfo during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Exceptions
{
    [Serializable]
    public class ModelException : Exception
    {
        public ModelException() { }
        public ModelException(string message) : base(message) { }
        public ModelException(string message, Exception innerException) : base(message, innerException) { }
        protected ModelException(
          SerializationInfo info,
          StreamingContext streamingContext) : base(info, streamingContext) { }

    }
}
