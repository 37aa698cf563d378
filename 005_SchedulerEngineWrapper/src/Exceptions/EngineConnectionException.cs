/*
 * Exception for engine connection failures, with the usual set of constructors. The format
 * overloads run string.Format with the invariant culture, so numbers come out the same whatever
 * the thread culture. The protected constructor restores the exception from serialized data, which
 * the [Serializable] attribute needs.
 */
using System.Globalization;
using System.Runtime.Serialization;

namespace Scheduler.EngineWrapper.Exceptions
{
	[System.Serializable]
	public class EngineConnectionException : System.Exception
	{
		public EngineConnectionException() { }
		public EngineConnectionException(string message) : base(message) { }

		/// <summary>
		/// Formatting with "{0}" and 1.5 gives "1.5" even under a culture that uses a comma; if a
		/// placeholder has no matching argument, string.Format throws before the exception exists.
		/// </summary>
		public EngineConnectionException(string format, params object[] args)
			: base(string.Format(CultureInfo.InvariantCulture, format, args)) { }

		public EngineConnectionException(string message, System.Exception innerException)
			: base(message, innerException) { }

		public EngineConnectionException(string format, System.Exception innerException, params object[] args)
			: base(string.Format(CultureInfo.InvariantCulture, format, args), innerException) { }

		protected EngineConnectionException(
		 SerializationInfo info,
		 StreamingContext context) : base(info, context)
		{
		}
	}
}
