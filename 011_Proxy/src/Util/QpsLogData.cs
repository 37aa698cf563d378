/*
 * Log data that carries only the proxy session id, taken from the connection's session when there
 * is one and null otherwise.
 */
using Proxy.Core.Connection;
using Garvovex.Sense.Common.Logging;

namespace Proxy.Util
{
	internal class QpsLogData : LogData
	{
		public QpsLogData() : base(null)
		{
		}

		public QpsLogData(IConnectionData connection) : base(GetProxySessionId(connection))
		{
		}

		private static string GetProxySessionId(IConnectionData connectionData = null)
		{
			if (connectionData != null && connectionData.Session != null)
			{
				return connectionData.Session.SessionId;
			}

			return null;
		}
	}
}
