/*
 * Exception type with no state beyond a message and an optional inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Scheduler.Master.Util
{
    [Serializable]
    public class EntityDeletedException : Exception
    {
        public EntityDeletedException()
        {
        }

        public EntityDeletedException(string message)
            : base(message)
        {
        }

        public EntityDeletedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data; used by the runtime's serialization rather
        /// than called directly.
        /// </summary>
        protected EntityDeletedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
