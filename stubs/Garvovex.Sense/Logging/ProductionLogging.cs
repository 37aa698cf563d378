// Stand-in for the maker's shared framework: production log entries (audit activity, audit security and service
// entries with their columns), formatted logging on IQSLog, the static audit and system logs, and the log entity
// manager that hands rolled log files of a service to its archiving worker.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication.Communication;

namespace Garvovex.Sense.Logging
{
    public enum SecurityClass
    {
        None = 0,
        Authentication = 1,
        Authorization = 2,
        Certificate = 3,
        Security = 4
    }

    /// <summary>Columns shared by all production log entries.</summary>
    public abstract class ProductionLogData : LogData
    {
        protected static readonly string[] ActivityColumns =
        {
            "UserDirectory", "UserId", "Origin", "ProxySessionId", "ProxyPackageId", "RequestSequenceId", "ObjectId", "ObjectName",
            "Command", "Service", "Context", "UseCase", "ResultCode", "Result"
        };

        protected ProductionLogData(IEnumerable<string> columns, IDictionary<string, string> values) : base(values, columns)
        {
        }

        /// <summary>The result text of a failed call.</summary>
        public static string GenerateErrorMessage(string reason) => "Error: " + reason;

        protected static Dictionary<string, string> Values(string[] columns, params object[] values)
        {
            var result = new Dictionary<string, string>();
            for (var i = 0; i < columns.Length; i++) result[columns[i]] = Convert.ToString(values[i], CultureInfo.InvariantCulture);
            return result;
        }
    }

    public class AuditActivityLogData : ProductionLogData
    {
        public AuditActivityLogData(string userDirectory, string userId, string origin, string proxySessionId, string proxyPackageId,
            string requestSequenceId, string objectId, string objectName, string command, GarvovexService service, string context,
            UseCase useCase, int resultCode, string result = "Success")
            : base(ActivityColumns, Values(ActivityColumns, userDirectory, userId, origin, proxySessionId, proxyPackageId, requestSequenceId,
                objectId, objectName, command, service, context, useCase, resultCode, result))
        {
        }
    }

    public class ServiceLogData : ProductionLogData
    {
        public ServiceLogData(string userDirectory, string userId, string origin, string proxySessionId, string proxyPackageId,
            string requestSequenceId, string objectId, string objectName, string command, GarvovexService service, string context,
            UseCase useCase, int resultCode, string result)
            : base(ActivityColumns, Values(ActivityColumns, userDirectory, userId, origin, proxySessionId, proxyPackageId, requestSequenceId,
                objectId, objectName, command, service, context, useCase, resultCode, result))
        {
        }
    }

    public class AuditSecurityLogData : ProductionLogData
    {
        private static readonly string[] SecurityColumns =
        {
            "UserDirectory", "UserId", "Origin", "ProxySessionId", "ProxyPackageId", "SecurityClass", "ClientHost", "RequestSequenceId",
            "ObjectId", "ObjectName", "Command", "Service", "Context", "UseCase", "ResultCode", "Result"
        };

        public AuditSecurityLogData(string userDirectory, string userId, string origin, string proxySessionId, string proxyPackageId,
            SecurityClass securityClass, string clientHost, string requestSequenceId, string objectId, string objectName, string command,
            GarvovexService service, string context, UseCase useCase, int resultCode, string result)
            : base(SecurityColumns, Values(SecurityColumns, userDirectory, userId, origin, proxySessionId, proxyPackageId, securityClass,
                clientHost, requestSequenceId, objectId, objectName, command, service, context, useCase, resultCode, result))
        {
        }
    }

    /// <summary>Formatted and lazily built messages.</summary>
    public partial interface IQSLog
    {
        void DebugFormat(string format, params object[] args);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
        void DebugFormat(ILogData logData, string format, params object[] args);
        void InfoFormat(ILogData logData, string format, params object[] args);
        void WarnFormat(ILogData logData, string format, params object[] args);
        void ErrorFormat(ILogData logData, string format, params object[] args);
        void DebugFormat(ILogData logData, IFormatProvider provider, string format, params object[] args);
        void InfoFormat(ILogData logData, IFormatProvider provider, string format, params object[] args);
        void WarnFormat(ILogData logData, IFormatProvider provider, string format, params object[] args);
        void ErrorFormat(ILogData logData, IFormatProvider provider, string format, params object[] args);
        void Debug(Func<string> message);
    }

    internal partial class QSLog
    {
        private static string F(IFormatProvider provider, string format, object[] args) =>
            args == null || args.Length == 0 ? format : string.Format(provider ?? CultureInfo.InvariantCulture, format, args);

        public void DebugFormat(string format, params object[] args) { if (IsDebugEnabled) Debug(F(null, format, args)); }
        public void InfoFormat(string format, params object[] args) => Info(F(null, format, args));
        public void WarnFormat(string format, params object[] args) => Warn(F(null, format, args));
        public void ErrorFormat(string format, params object[] args) => Error(F(null, format, args));
        public void DebugFormat(ILogData logData, string format, params object[] args) { if (IsDebugEnabled) Debug(logData, F(null, format, args)); }
        public void InfoFormat(ILogData logData, string format, params object[] args) => Info(logData, F(null, format, args));
        public void WarnFormat(ILogData logData, string format, params object[] args) => Warn(logData, F(null, format, args));
        public void ErrorFormat(ILogData logData, string format, params object[] args) => Error(logData, F(null, format, args));
        public void DebugFormat(ILogData logData, IFormatProvider provider, string format, params object[] args) { if (IsDebugEnabled) Debug(logData, F(provider, format, args)); }
        public void InfoFormat(ILogData logData, IFormatProvider provider, string format, params object[] args) => Info(logData, F(provider, format, args));
        public void WarnFormat(ILogData logData, IFormatProvider provider, string format, params object[] args) => Warn(logData, F(provider, format, args));
        public void ErrorFormat(ILogData logData, IFormatProvider provider, string format, params object[] args) => Error(logData, F(provider, format, args));
        public void Debug(Func<string> message) { if (IsDebugEnabled) Debug(message()); }
    }

    /// <summary>The process-wide log manager the static logs write through; set once at start.</summary>
    public static class StaticLogs
    {
        public static IQSLogManager LogManager { get; set; }

        internal static IQSLog Get(Facility facility, string name) => LogManager?.GetLogger(facility, name);
    }

    /// <summary>Static access to the audit log.</summary>
    public static class AuditLog
    {
        private static IQSLog Log => StaticLogs.Get(Facility.Audit, nameof(AuditLog));
        public static void Error(ILogData logData, object message, Exception ex = null) => Log?.Error(logData, message, ex);
        public static void Warn(ILogData logData, object message, Exception ex = null) => Log?.Warn(logData, message, ex);
        public static void Info(ILogData logData, object message, Exception ex = null) => Log?.Info(logData, message, ex);
        public static void DebugFormat(ILogData logData, string format, params object[] args) => Log?.DebugFormat(logData, format, args);
        public static void InfoFormat(ILogData logData, string format, params object[] args) => Log?.InfoFormat(logData, format, args);
        public static void WarnFormat(ILogData logData, string format, params object[] args) => Log?.WarnFormat(logData, format, args);
        public static void ErrorFormat(ILogData logData, string format, params object[] args) => Log?.ErrorFormat(logData, format, args);
    }

    /// <summary>Static access to the system log.</summary>
    public static class SystemLog
    {
        private static IQSLog Log => StaticLogs.Get(Facility.System, nameof(SystemLog));
        public static void Error(ILogData logData, object message, Exception ex = null) => Log?.Error(logData, message, ex);
        public static void Warn(ILogData logData, object message, Exception ex = null) => Log?.Warn(logData, message, ex);
        public static void Info(ILogData logData, object message, Exception ex = null) => Log?.Info(logData, message, ex);
        public static void DebugFormat(ILogData logData, string format, params object[] args) => Log?.DebugFormat(logData, format, args);
        public static void InfoFormat(ILogData logData, string format, params object[] args) => Log?.InfoFormat(logData, format, args);
        public static void WarnFormat(ILogData logData, string format, params object[] args) => Log?.WarnFormat(logData, format, args);
        public static void ErrorFormat(ILogData logData, string format, params object[] args) => Log?.ErrorFormat(logData, format, args);
    }
}

namespace Garvovex.Sense.Common.Logging
{
    using Garvovex.Sense.Logging;

    public partial class LogData
    {
        public const string ProxySessionIdColumn = "ProxySessionId";

        /// <summary>Log data of a proxy session (the id may be null) with the given extra columns.</summary>
        public LogData(string proxySessionId, params string[] columns)
            : this(new Dictionary<string, string> { [ProxySessionIdColumn] = proxySessionId }, new[] { ProxySessionIdColumn }.Concat(columns ?? new string[0]))
        {
        }
    }

    public static class TraceLoggerExtensions
    {
        public static void Info<T>(this ITraceLogger<T> traceLogger, IQSBasicLog log, T facility, string message) where T : struct
            => traceLogger.InfoFormat(log, facility, message);

        /// <summary>Errors of an active trace facility go to the log as errors.</summary>
        public static void Error<T>(this ITraceLogger<T> traceLogger, IQSBasicLog log, T facility, string message, Exception ex = null) where T : struct
        {
            if (traceLogger.IsActive(facility)) log.Error("[" + facility + "] " + message, ex);
        }
    }

    /// <summary>Finds a service's rolled log files (any file of its log folder other than a facility's current
    /// "Name.txt") and hands them to the archiving worker: those present at ScanForLogs, then new ones as they appear.</summary>
    public interface ILogEntityManager : IDisposable
    {
        void ScanForLogs();
        void StartLogListener();
    }

    public class LogEntityManager : ILogEntityManager
    {
        private static readonly Regex CurrentFile = new Regex(@"^\w+(?<!_\d{8}T\d{9})\.txt$", RegexOptions.IgnoreCase);
        private readonly ILogEntityManagerWorker _worker;
        private readonly IQSLog _log;
        private readonly string _folder;
        private FileSystemWatcher _watcher;

        public LogEntityManager(GarvovexSenseService service, ILogEntityManagerWorker worker, IQSLogManager logManager)
        {
            _worker = worker;
            _folder = logManager.LogFilePath;
            _log = logManager.GetLogger(Facility.System, GetType());
        }

        public void ScanForLogs()
        {
            if (!Directory.Exists(_folder)) return;
            var rolled = Directory.GetFiles(_folder, "*", SearchOption.AllDirectories).Where(IsRolled).ToArray();
            if (rolled.Length > 0) Archive(rolled);
        }

        public void StartLogListener()
        {
            if (_watcher != null || !Directory.Exists(_folder)) return;
            _watcher = new FileSystemWatcher(_folder) { IncludeSubdirectories = true };
            _watcher.Created += (s, e) => { if (IsRolled(e.FullPath)) Archive(e.FullPath); };
            _watcher.Renamed += (s, e) => { if (IsRolled(e.FullPath)) Archive(e.FullPath); };
            _watcher.EnableRaisingEvents = true;
        }

        private static bool IsRolled(string path) => !CurrentFile.IsMatch(Path.GetFileName(path));

        private void Archive(params string[] files)
        {
            try
            {
                _worker.CopyToArchive(files);
            }
            catch (Exception ex)
            {
                _log.Warn("Could not archive log files", ex);
            }
        }

        public void Dispose()
        {
            _watcher?.Dispose();
        }
    }
}
