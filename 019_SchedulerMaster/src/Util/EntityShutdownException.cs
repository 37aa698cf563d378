/*
 * Exception type with no state beyond a message and an optional inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Scheduler.Master.Util
{
    [Serializable]
    public class EntityShutdownException : Exception
    {
        public EntityShutdownException()
        {
        }

        public EntityShutdownException(string message)
            : base(message)
        {
        }

        public EntityShutdownException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data; used by the runtime's serialization rather
        /// than called directly.
        /// </summary>
        protected EntityShutdownException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
