/*
 * Writes production log entries of three kinds (audit security, audit activity and service) at
 * info, warning or error level. Each public helper only picks the log data type, the level and a
 * default result code and text: 0 and Success for info, -1 and Error or Warning otherwise. It then
 * hands off to LogToProductionLog, which builds the log data object by reflection and calls the
 * matching level method. Some helpers are extension methods on IQSLog; the others must be called
 * as plain static methods.
 */
using System;
using SessionLogic;
using Proxy.Core.Connection;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;

namespace Proxy.Util
{
	internal static class ProductionLogUtils
	{
		public static void LogInfoToAuditSecurityLog(IQSLog log, IConnectionData connectionData, UseCase uc, string freeText,
			string commandSignature = "", SecurityClass secClass = 0, int resultCode = 0, string resultText = "Success")
		{
			LogToProductionLog<AuditSecurityLogData>(log, connectionData, uc, freeText, commandSignature, resultCode,
				resultText, secClass);
		}

		public static void LogErrorToAuditSecurityLog(IQSLog log, IConnectionData connectionData, UseCase uc, string freeText,
			string commandSignature = "", SecurityClass secClass = 0, int resultCode = -1, string resultText = "Error")
		{
			LogToProductionLog<AuditSecurityLogData>(log, connectionData, uc, freeText, commandSignature, resultCode,
				resultText, secClass, Verbosity.ERROR);
		}

		public static void LogWarningToAuditSecurityLog(IQSLog log, IConnectionData connectionData, UseCase uc, string freeText,
			string commandSignature = "", SecurityClass secClass = 0, int resultCode = -1, string resultText = "Warning")
		{
			LogToProductionLog<AuditSecurityLogData>(log, connectionData, uc, freeText, commandSignature, resultCode,
				resultText, secClass, Verbosity.WARNING);
		}

		public static void LogInfoToAuditActivityLog(this IQSLog log, IConnectionData connectionData, UseCase uc, string freeText,
			string commandSignature = "", int resultCode = 0, string resultText = "Success")
		{
			LogToProductionLog<AuditActivityLogData>(log, connectionData, uc, freeText, commandSignature, resultCode, resultText);
		}

		public static void LogErrorToAuditActivityLog(this IQSLog log, IConnectionData connectionData, UseCase uc, string freeText,
			string commandSignature = "", int resultCode = -1, string resultText = "Error")
		{
			LogToProductionLog<AuditActivityLogData>(log, connectionData, uc, freeText, commandSignature, resultCode, resultText,
				verb: Verbosity.ERROR);
		}

		public static void LogWarningToAuditActivityLog(IQSLog log, IConnectionData connectionData, UseCase uc, string freeText,
			string commandSignature = "", int resultCode = -1, string resultText = "Warning")
		{
			LogToProductionLog<AuditActivityLogData>(log, connectionData, uc, freeText, commandSignature, resultCode, resultText,
				verb: Verbosity.WARNING);
		}

		public static void LogInfoToServiceLog(IQSLog log, IConnectionData connectionData, UseCase uc, string freeText, int resultCode = 0,
			string resultText = "Success")
		{
			LogToProductionLog<ServiceLogData>(log, connectionData, uc, freeText, "", resultCode, resultText);
		}

		public static void LogErrorToServiceLog(this IQSLog log, IConnectionData connectionData, UseCase uc, string freeText,
			int resultCode = -1, string resultText = "Error")
		{
			LogToProductionLog<ServiceLogData>(log, connectionData, uc, freeText, "", resultCode, resultText, verb: Verbosity.ERROR);
		}

		public static void LogWarningToServiceLog(IQSLog log, IConnectionData connectionData, UseCase uc, string freeText,
			int resultCode = -1, string resultText = "Warning")
		{
			LogToProductionLog<ServiceLogData>(log, connectionData, uc, freeText, "", resultCode, resultText, verb: Verbosity.WARNING);
		}

		/// <summary>
		/// The switch covers all three Verbosity values; the level only decides which log method
		/// receives the same log data and free text.
		/// </summary>
		private static void LogToProductionLog<TLogData>(IQSLog log, IConnectionData connectionData, UseCase uc, string freeText = "",
			string commandSignature = "", int resultCode = 0, string resultText = "Success", SecurityClass secClass = 0,
			Verbosity verb = Verbosity.INFO)
		{
			var logData = CreateLogDataObject<TLogData>(connectionData, uc, commandSignature, resultCode, resultText, secClass);
			switch (verb)
			{
				case Verbosity.INFO:
					log.Info(logData, freeText);
					break;
				case Verbosity.ERROR:
					log.Error(logData, freeText);
					break;
				case Verbosity.WARNING:
					log.Warn(logData, freeText);
					break;
			}
		}

		/// <summary>
		/// Gathers field values from the connection, falling back to fixed defaults, then finds the
		/// TLogData constructor whose parameter types match the types array exactly and invokes it
		/// with the values in that order. Types other than the three handled here yield null.
		/// </summary>
		private static ProductionLogData CreateLogDataObject<TLogData>(IConnectionData connectionData, UseCase uc,
			string commandSignature = "", int resultCode = 0, string resultText = "Success", SecurityClass secClass = 0)
		{
			// With no connection at all, the entry is attributed to user directory INTERNAL and
			// user sa_proxy, with session and packet id 0, an empty object URI and IP, and origin
			// Not available.
			var packetId = connectionData != null && connectionData.Request != null ? connectionData.Request.PacketId.ToString() : "0";
			var userDirectory = (connectionData != null && connectionData.Session != null) ? connectionData.Session.UserDirectory : "INTERNAL";
			var userId = (connectionData != null && connectionData.Session != null) ? connectionData.Session.UserId : "sa_proxy";
			var sessionId = (connectionData != null && connectionData.Session != null) ? connectionData.Session.SessionId : "0";
			var objectUri = (connectionData != null && connectionData.Request != null) ? connectionData.Request.Headers.Path : string.Empty;
			// The app id is 0 when there is no target or when the target is a hub app.
			var appGuid = (connectionData != null && connectionData.Target != null && !connectionData.Target.IsHubApp) ? connectionData.AppName() : "0";
			var ipAddress = connectionData != null ? connectionData.ClientHost : string.Empty;
			var origin = connectionData != null ? connectionData.Origin : "Not available";
			// An entry without a session also reports packet id 0 even when a request exists; for
			// example, a request with packet 17 but no session logs packet 0.
			if (sessionId == "0") packetId = "0";

			object[] parameters;
			Type[] types;

			if (typeof(TLogData) == typeof(AuditActivityLogData) || typeof(TLogData) == typeof(ServiceLogData))
			{
				// These 14 types must stay aligned position by position with the parameters array
				// and the constructor signature; the two null slots are passed as null for string
				// parameters.
				types = new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(GarvovexService), typeof(string), typeof(UseCase), typeof(int), typeof(string) };
				parameters = new object[] { userDirectory, userId, origin, sessionId, packetId, null, appGuid, null, commandSignature, GarvovexService.Proxy, objectUri, uc, resultCode, resultText };
			}
			else if (typeof(TLogData) == typeof(AuditSecurityLogData))
			{
				// The security form takes 16 parameters: it adds the SecurityClass after the
				// packet id and the client IP address before the first null slot.
				types = new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(SecurityClass), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(GarvovexService), typeof(string), typeof(UseCase), typeof(int), typeof(string) };
				parameters = new object[] { userDirectory, userId, origin, sessionId, packetId, secClass, ipAddress, null, appGuid, null, commandSignature, GarvovexService.Proxy, objectUri, uc, resultCode, resultText };
			}
			else
			{
				return null;
			}
			var constructor = typeof(TLogData).GetConstructor(types);
			// GetConstructor returns null when no constructor matches the types array, so a change
			// to the log data class's signature shows up here at run time.
			return constructor.Invoke(parameters) as ProductionLogData;
		}

		private enum Verbosity
		{
			ERROR = 0,
			WARNING = 1,
			INFO = 2
		}
	}
}
