using System;
using System.Runtime.Serialization;

namespace Proxy.Domain.Exceptions
{
    /// <summary>
    /// Represents model exceptions.
    /// </summary>
    [Serializable]
    public class ModelException : Exception
    {
        /// <summary>
        /// Creates new instance of the <see cref="ModelException"/> class.
        /// </summary>
        public ModelException()
        {
        }

        /// <summary>
        /// Creates new instance of the <see cref="ModelException"/> class.
        /// </summary>
        public ModelException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates new instance of the <see cref="ModelException"/> class.
        /// </summary>
        public ModelException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Creates new instance of the <see cref="ModelException"/> class.
        /// </summary>
        protected ModelException(SerializationInfo info, StreamingContext streamingContext)
            : base(info, streamingContext)
        {
        }
    }
}
