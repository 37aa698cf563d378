/*
 * General engine exception, built the same way as the others. Its format overloads use the
 * invariant culture, and its protected constructor supports deserialization.
 */
using System.Globalization;
using System.Runtime.Serialization;

namespace Scheduler.EngineWrapper.Exceptions
{
	[System.Serializable]
	public class QVException : System.Exception
	{
		public QVException() { }
		public QVException(string message) : base(message) { }

		public QVException(string format, params object[] args)
			: base(string.Format(CultureInfo.InvariantCulture, format, args)) { }

		public QVException(string message, System.Exception innerException)
			: base(message, innerException) { }

		/// <summary>
		/// If the format string has a placeholder index beyond the args length, string.Format
		/// throws FormatException in place of this exception.
		/// </summary>
		public QVException(string format, System.Exception innerException, params object[] args)
			: base(string.Format(CultureInfo.InvariantCulture, format, args), innerException) { }

		protected QVException(
		 SerializationInfo info,
		 StreamingContext context) : base(info, context)
		{
		}
	}
}
