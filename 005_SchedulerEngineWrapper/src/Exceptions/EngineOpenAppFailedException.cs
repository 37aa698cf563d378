/*
 * Exception for a failed app open on the engine, built like the other exceptions here. A single
 * string argument selects the message constructor, so braces in it stay literal. Two or more
 * arguments select the format overload, which formats with the invariant culture.
 */
using System.Globalization;
using System.Runtime.Serialization;

namespace Scheduler.EngineWrapper.Exceptions
{
	[System.Serializable]
	public class EngineOpenAppFailedException : System.Exception
	{
		public EngineOpenAppFailedException() { }
		public EngineOpenAppFailedException(string message) : base(message) { }

		public EngineOpenAppFailedException(string format, params object[] args)
			: base(string.Format(CultureInfo.InvariantCulture, format, args)) { }

		public EngineOpenAppFailedException(string message, System.Exception innerException)
			: base(message, innerException) { }

		/// <summary>
		/// When the second argument is an Exception and nothing follows, the (message,
		/// innerException) overload is chosen instead, and no formatting happens.
		/// </summary>
		public EngineOpenAppFailedException(string format, System.Exception innerException, params object[] args)
			: base(string.Format(CultureInfo.InvariantCulture, format, args), innerException) { }

		protected EngineOpenAppFailedException(
		 SerializationInfo info,
		 StreamingContext context) : base(info, context)
		{
		}
	}
}
