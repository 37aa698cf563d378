// Stand-in for the maker's shared framework: logging (log manager, loggers per facility, trace facilities,
// audit and service log entries) writing tab-separated lines to files under the service's log folder and to the console;
// a file is rolled at the day change or at its facility's configured size and handed to the log archive workers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.IO;
using Garvovex.Sense.Logging.Configuration;

namespace Garvovex.Sense.Logging
{
    public enum Facility
    {
        Application,
        Audit,
        Performance,
        Security,
        SchedulerManager,
        TaskExecution,
        ProductionLogTaskActivity,
        ProductionLogTaskOperation,
        Service,
        SchedulerMonitoringService,
        Webservices,
        GarvovexSenseSchedulerService,
        System,
        AuditActivity,
        AuditSecurity,
        AuditSecurityLog,
        ConnectionHandshake,
        Configuration,
        Default,
        Event,
        MessageOnly,
        ModuleLoader,
        PerformanceToolManager,
        Proxies,
        Proxy,
        ProxyHttpStackEngine,
        ProxyHttpStackRunner,
        ProxyServiceInternal,
        ProxyServiceOperations,
        QPSAudit,
        QPSCacheLogFacility,
        RestAudit,
        SaaS,
        SENSE,
        ServiceActivity,
        ServiceHost,
        ServiceLog,
        ServiceSecurity,
        SystemLog,
        WebSocketPing,
        SENSE_PROXY_SERVICE
    }

    public enum QSLogLevel
    {
        Off,
        Fatal,
        Error,
        Warning,
        Info,
        Debug,
        Warn = Warning
    }

    public interface IQSBasicLog
    {
        void Debug(object message);
        void Debug(object message, Exception ex);
        void Info(object message);
        void Info(object message, Exception ex);
        void Warn(object message);
        void Warn(object message, Exception ex);
        void Error(object message);
        void Error(object message, Exception ex);
        void Fatal(object message);
        void Fatal(object message, Exception ex);
    }

    public partial interface IQSLog : IQSBasicLog
    {
        bool IsDebugEnabled { get; }
        void Debug(ILogData logData, object message, Exception ex = null);
        void Info(ILogData logData, object message, Exception ex = null);
        void Warn(ILogData logData, object message, Exception ex = null);
        void Error(ILogData logData, object message, Exception ex = null);
        void Fatal(ILogData logData, object message, Exception ex = null);
    }

    public interface IQSLogManager
    {
        string LogFilePath { get; }
        IQSLog GetLogger(Facility facility, Type declaringType);
        IQSLog GetLogger(Facility facility, string logName);
        void SetLogLevel(IDictionary<Facility, QSLogLevel> levels);
    }

    /// <summary>Writes entries of all facilities: one file per facility in the log folder, Info and worse also to the console.</summary>
    public class QSLogManager : IQSLogManager
    {
        private readonly ConcurrentDictionary<Facility, QSLogLevel> _levels = new ConcurrentDictionary<Facility, QSLogLevel>();
        private readonly object _writeLock = new object();
        private readonly IQSLoggingConfiguration _configuration;

        private readonly Lazy<IEnumerable<ILogEntityManagerWorker>> _archiveWorkers;

        public QSLogManager(IConfigurationUtil configurationUtil, ISystemFolderInformation folders, IEnumerable<IQSLoggingConfiguration> configurations,
            Lazy<IEnumerable<ILogEntityManagerWorker>> archiveWorkers = null)
        {
            _configuration = configurations.FirstOrDefault();
            _archiveWorkers = archiveWorkers;
            LogFilePath = Path.Combine(folders.GetLogFolder(), configurationUtil.ServiceName);
            Directory.CreateDirectory(LogFilePath);
        }

        public string LogFilePath { get; }

        public IQSLog GetLogger(Facility facility, Type declaringType) => new QSLog(this, facility, declaringType?.FullName ?? "");

        public IQSLog GetLogger(Facility facility, string logName) => new QSLog(this, facility, logName);

        public void SetLogLevel(IDictionary<Facility, QSLogLevel> levels)
        {
            foreach (var level in levels) _levels[level.Key] = level.Value;
        }

        internal QSLogLevel LevelOf(Facility facility) => _levels.TryGetValue(facility, out var level) ? level : QSLogLevel.Info;

        internal void Write(Facility facility, QSLogLevel level, string logger, object message, Exception ex, ILogData data)
        {
            if (level == QSLogLevel.Off || level > LevelOf(facility)) return;
            var columns = _configuration?.AdditionalColumns?.Where(c => c.Item1 == facility).SelectMany(c => c.Item2) ?? Enumerable.Empty<string>();
            if ((_configuration as DefaultLoggingConfiguration)?.AdditionalColumnsLogDataMapping?.Map.TryGetValue(facility, out var mapped) == true && mapped is LogData template)
            {
                columns = columns.Concat(template.Columns);
            }
            var line = new StringBuilder();
            line.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append('\t')
                .Append(level.ToString().ToUpperInvariant()).Append('\t').Append(logger).Append('\t')
                .Append(Clean(message?.ToString()));
            foreach (var column in columns) line.Append('\t').Append(Clean(data?[column]));
            if (ex != null) line.Append('\t').Append(Clean(ex.ToString()));
            string rolled;
            lock (_writeLock)
            {
                var file = Path.Combine(LogFilePath, facility + ".txt");
                rolled = RollIfDue(facility, file);
                File.AppendAllText(file, line + Environment.NewLine);
                if (level <= QSLogLevel.Info)
                {
                    Console.WriteLine("{0} [{1}] {2}: {3}{4}", facility, level, logger, message, ex == null ? "" : " " + ex.Message);
                }
            }
            if (rolled != null && _archiveWorkers != null)
            {
                foreach (var worker in _archiveWorkers.Value) worker.CopyToArchive(rolled);
            }
        }

        /// <summary>
        /// Rolls a facility's file when it was last written on an earlier day (UTC) or has reached the
        /// configured maximum size for the facility: it is renamed to FACILITY_yyyyMMddTHHmmssfff.txt and
        /// that name is returned, to be handed to the archive workers.
        /// </summary>
        private string RollIfDue(Facility facility, string file)
        {
            var info = new FileInfo(file);
            if (!info.Exists) return null;
            var maxSize = _configuration?.MaxFileSizes?.FirstOrDefault(m => m.Item1 == facility)?.Item2;
            if (info.LastWriteTimeUtc.Date >= DateTime.UtcNow.Date && (maxSize == null || info.Length < maxSize)) return null;
            var rolled = Path.Combine(LogFilePath, facility + "_" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture) + ".txt");
            File.Move(file, rolled);
            return rolled;
        }

        private static string Clean(string s) => s?.Replace('\t', ' ').Replace("\r", " ").Replace("\n", " ") ?? "";
    }

    internal partial class QSLog : IQSLog
    {
        private readonly QSLogManager _manager;
        private readonly Facility _facility;
        private readonly string _name;

        public QSLog(QSLogManager manager, Facility facility, string name)
        {
            _manager = manager;
            _facility = facility;
            _name = name;
        }

        public bool IsDebugEnabled => _manager.LevelOf(_facility) >= QSLogLevel.Debug;
        public void Debug(object message) => _manager.Write(_facility, QSLogLevel.Debug, _name, message, null, null);
        public void Debug(object message, Exception ex) => _manager.Write(_facility, QSLogLevel.Debug, _name, message, ex, null);
        public void Info(object message) => _manager.Write(_facility, QSLogLevel.Info, _name, message, null, null);
        public void Info(object message, Exception ex) => _manager.Write(_facility, QSLogLevel.Info, _name, message, ex, null);
        public void Warn(object message) => _manager.Write(_facility, QSLogLevel.Warning, _name, message, null, null);
        public void Warn(object message, Exception ex) => _manager.Write(_facility, QSLogLevel.Warning, _name, message, ex, null);
        public void Error(object message) => _manager.Write(_facility, QSLogLevel.Error, _name, message, null, null);
        public void Error(object message, Exception ex) => _manager.Write(_facility, QSLogLevel.Error, _name, message, ex, null);
        public void Fatal(object message) => _manager.Write(_facility, QSLogLevel.Fatal, _name, message, null, null);
        public void Fatal(object message, Exception ex) => _manager.Write(_facility, QSLogLevel.Fatal, _name, message, ex, null);
        public void Debug(ILogData logData, object message, Exception ex = null) => _manager.Write(_facility, QSLogLevel.Debug, _name, message, ex, logData);
        public void Info(ILogData logData, object message, Exception ex = null) => _manager.Write(_facility, QSLogLevel.Info, _name, message, ex, logData);
        public void Warn(ILogData logData, object message, Exception ex = null) => _manager.Write(_facility, QSLogLevel.Warning, _name, message, ex, logData);
        public void Error(ILogData logData, object message, Exception ex = null) => _manager.Write(_facility, QSLogLevel.Error, _name, message, ex, logData);
        public void Fatal(ILogData logData, object message, Exception ex = null) => _manager.Write(_facility, QSLogLevel.Fatal, _name, message, ex, logData);
    }

    /// <summary>Base of classes that log under one facility.</summary>
    public abstract class Loggable
    {
        protected Loggable(Facility facility, IQSLogManager logManager)
        {
            Log = logManager.GetLogger(facility, GetType());
        }

        protected IQSLog Log { get; }
    }

    /// <summary>Writes audit activity and service entries as one line each, through the log manager's Audit and Service facilities.</summary>
    public interface ILogMaster
    {
        /// <summary>Names the service the entries come from; a log manager given here is the default one.</summary>
        void Initiate(GarvovexService service, IQSLogManager logManager);

        void AddAuditActivityLogging(IQSLogManager logManager, Type type, string userDirectory, string userId, string clientHost,
            string executionId, string packageId, string service, string objectId, string objectName, string commandSignature,
            string context, UseCase useCase, int resultCode, string outcome, string message, Exception exception, bool isError, QSLogLevel errorLevel);

        void AddServiceLogging(IQSLogManager logManager, Type type, QSLogLevel level, string userDirectory, string userId, string clientHost,
            string context, UseCase useCase, int resultCode, string status, string message, Exception exception);

        void AddServiceLogging(IQSLogManager logManager, Type type, QSLogLevel level, string userDirectory, string userId, string clientHost,
            string proxySessionId, string proxyPackageId, string requestSequenceId, string objectId, string objectName, string service,
            string context, UseCase useCase, int resultCode, string status, string message, Exception exception);
    }

    public class LogMaster : ILogMaster
    {
        public GarvovexService Service { get; private set; } = GarvovexService.Scheduler;

        public void Initiate(GarvovexService service, IQSLogManager logManager)
        {
            Service = service;
        }

        public void AddAuditActivityLogging(IQSLogManager logManager, Type type, string userDirectory, string userId, string clientHost,
            string executionId, string packageId, string service, string objectId, string objectName, string commandSignature,
            string context, UseCase useCase, int resultCode, string outcome, string message, Exception exception, bool isError, QSLogLevel errorLevel)
        {
            var text = Join(Service, userDirectory + "\\" + userId, clientHost, executionId, packageId, service, objectId, objectName, commandSignature,
                context, useCase, resultCode, outcome, message);
            Write(logManager.GetLogger(Facility.ProductionLogTaskActivity, type), isError ? errorLevel : QSLogLevel.Info, text, exception);
        }

        public void AddServiceLogging(IQSLogManager logManager, Type type, QSLogLevel level, string userDirectory, string userId, string clientHost,
            string context, UseCase useCase, int resultCode, string status, string message, Exception exception)
        {
            Write(logManager.GetLogger(Facility.Service, type), level,
                Join(userDirectory + "\\" + userId, clientHost, context, useCase, resultCode, status, message), exception);
        }

        public void AddServiceLogging(IQSLogManager logManager, Type type, QSLogLevel level, string userDirectory, string userId, string clientHost,
            string proxySessionId, string proxyPackageId, string requestSequenceId, string objectId, string objectName, string service,
            string context, UseCase useCase, int resultCode, string status, string message, Exception exception)
        {
            Write(logManager.GetLogger(Facility.Service, type), level,
                Join(userDirectory + "\\" + userId, clientHost, proxySessionId, proxyPackageId, requestSequenceId, objectId, objectName,
                    service, context, useCase, resultCode, status, message), exception);
        }

        private static string Join(params object[] values) => string.Join(" | ", values.Select(v => v?.ToString() ?? ""));

        private static void Write(IQSLog log, QSLogLevel level, string text, Exception ex)
        {
            switch (level)
            {
                case QSLogLevel.Fatal: log.Fatal(text, ex); break;
                case QSLogLevel.Error: log.Error(text, ex); break;
                case QSLogLevel.Warning: log.Warn(text, ex); break;
                case QSLogLevel.Debug: log.Debug(text, ex); break;
                case QSLogLevel.Off: break;
                default: log.Info(text, ex); break;
            }
        }
    }
}

namespace Garvovex.Sense.Logging
{
    /// <summary>Extra columns per facility, the log configuration folder and file size limits.</summary>
    public interface IQSLoggingConfiguration
    {
        List<Tuple<Facility, IEnumerable<string>>> AdditionalColumns { get; }
        string LogConfigurationFilePath { get; }
        IList<Tuple<Facility, long>> MaxFileSizes { get; }
    }

    public interface ILogData
    {
        string this[string column] { get; set; }
    }

    public class DefaultLoggingConfiguration : IQSLoggingConfiguration
    {
        public List<Tuple<Garvovex.Sense.Logging.Facility, IEnumerable<string>>> AdditionalColumns { get; protected set; }
        public string LogConfigurationFilePath { get; protected set; }
        public Garvovex.Sense.Common.Logging.LogDataFacilityMapping AdditionalColumnsLogDataMapping { get; protected set; }
        public IList<Tuple<Garvovex.Sense.Logging.Facility, long>> MaxFileSizes { get; protected set; }
    }


}

namespace Garvovex.Sense.Logging.Configuration
{
    /// <summary>Names the service whose logging is configured; the log folder is named after it.</summary>
    public interface IConfigurationUtil
    {
        string ServiceName { get; }
    }

    public class ConfigurationUtil : IConfigurationUtil
    {
        public ConfigurationUtil(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }
    }
}

namespace Garvovex.Sense.Logging.Utility
{
    public interface IConverter<TIn, TOut>
    {
        TOut Convert(TIn value);
    }

    /// <summary>The timestamp format of log lines.</summary>
    public class TimestampConverter : IConverter<DateTime, string>
    {
        public string Convert(DateTime value) => value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss.fff'Z'", CultureInfo.InvariantCulture);
    }
}

namespace Garvovex.Sense.Common.Logging
{
    /// <summary>Trace facilities that can be switched on and off while running; active ones write to the trace log.</summary>
    public interface ITraceLogger<T> where T : struct
    {
        IEnumerable<T> Facilities { get; }
        bool IsActive(T facility);
        void Activate(T facility);
        void Deactivate(T facility);
        void InfoFormat(Garvovex.Sense.Logging.IQSBasicLog log, T facility, string message, params object[] parameters);
        void DebugFormat(Garvovex.Sense.Logging.IQSBasicLog log, T facility, string message, params object[] parameters);
    }

    public class TraceLogger<T> : ITraceLogger<T> where T : struct
    {
        private readonly ConcurrentDictionary<T, bool> _active = new ConcurrentDictionary<T, bool>();

        public IEnumerable<T> Facilities => Enum.GetValues(typeof(T)).Cast<T>();
        public bool IsActive(T facility) => _active.TryGetValue(facility, out var on) && on;
        public void Activate(T facility) => _active[facility] = true;
        public void Deactivate(T facility) => _active[facility] = false;

        public void InfoFormat(Garvovex.Sense.Logging.IQSBasicLog log, T facility, string message, params object[] parameters)
        {
            if (IsActive(facility)) log.Info((object)("[" + facility + "] " + Format(message, parameters)));
        }

        public void DebugFormat(Garvovex.Sense.Logging.IQSBasicLog log, T facility, string message, params object[] parameters)
        {
            if (IsActive(facility)) log.Debug((object)("[" + facility + "] " + Format(message, parameters)));
        }

        private static string Format(string message, object[] parameters) =>
            parameters == null || parameters.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, parameters);
    }

    public enum UseCase
    {
        Undefined = 0,
        Unspecified,
        DefaultCase,
        Initiating,
        Updating,
        HardwareInformation,
        ServiceStarted,
        ServiceStopped,
        StartSlave,
        StopSlave,
        UpdateSlaveSettings,
        TaskAbort,
        TaskExecution,
        TaskStart,
        TaskFinish,
        ServerStartup,
        Shutdown,
        ServiceAccountLogin,
        LogProcessing,
        Startup,
        ProxyLicenseAccessApproval,
        Setup,
        MultipleSessionCookiesReceived,
        ServerShutdown,
        ReconfiguringCertificates,
        Raptor,
        Logout,
        HttpResponseWarning,
        ServiceStartup,
        ServiceShutdown,
        RequestListenerStop,
        RequestListenerStart,
        CommunicatioCleanup,
        BackendWebSocketOpen,
        StartupAuthetication,
        SessionStart,
        QvsClaimTicket,
        ProxyStartupAndTermination,
        ProxyServiceInbound,
        LoginDescription,
        GetWasRestarted,
        GetSessionInfo,
        BackendWebSocketClosed
    }


    /// <summary>Values of a log entry's extra columns, by column name.</summary>
    public partial class LogData : Garvovex.Sense.Logging.ILogData
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public LogData(IDictionary<string, string> values, IEnumerable<string> columns)
        {
            foreach (var column in columns ?? Enumerable.Empty<string>()) _values[column] = null;
            if (values != null) foreach (var v in values) _values[v.Key] = v.Value;
        }

        public string this[string column]
        {
            get => _values.TryGetValue(column, out var v) ? v : null;
            set => _values[column] = value;
        }

        /// <summary>The columns this log data has, in the order they were named.</summary>
        internal IEnumerable<string> Columns => _values.Keys;
    }

    public class LogDataFacilityMapping
    {
        /// <summary>The log data whose columns each facility's entries carry.</summary>
        public Dictionary<Garvovex.Sense.Logging.Facility, Garvovex.Sense.Logging.ILogData> Map { get; } = new Dictionary<Garvovex.Sense.Logging.Facility, Garvovex.Sense.Logging.ILogData>();
    }

    /// <summary>Receives the names of log files that have been rolled, to be archived.</summary>
    public interface ILogEntityManagerWorker
    {
        void CopyToArchive(params string[] newLogFiles);
    }
}
