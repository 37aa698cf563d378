/*
 * Defines the exception type for failed REST calls, with constructors for plain messages,
 * composite-format messages, wrapped inner exceptions and serialization.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Scheduler.Communication.Util
{
    [Serializable]
    public class RestFailureException : Exception
    {
        public RestFailureException() { }
        public RestFailureException(string message) : base(message) { }

        /// <summary>
        /// The message is built with string.Format under the current culture, so ("Call to {0}
        /// failed", "tasks") gives "Call to tasks failed", and numbers or dates in args follow the
        /// caller's locale.
        /// </summary>
        public RestFailureException(string format, params object[] args)
            : base(string.Format(CultureInfo.CurrentCulture, format, args)) { }
        public RestFailureException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// The inner exception comes before the format arguments because a params array must be the
        /// last parameter.
        /// </summary>
        public RestFailureException(string format, Exception innerException, params object[] args)
            : base(string.Format(CultureInfo.CurrentCulture, format, args), innerException) { }
        /// <summary>
        /// Serialization constructor, used by the runtime when it rebuilds the exception from
        /// serialized data.
        /// </summary>
        protected RestFailureException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    }
}
