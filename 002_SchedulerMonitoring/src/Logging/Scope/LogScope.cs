/*
 * Acts as a logging context that hands out the System, Audit, Service, TaskExecution and
 * Application loggers. It also serves as the IInfoSupplierSource those loggers query at log time.
 * SubScope creates child scopes that share the log source and trace logger. A child inherits each
 * supplier and the prefix unless it overrides them. Because the loggers receive this scope itself,
 * they always see its suppliers, not copies.
 */
using System;
using System.Globalization;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;

namespace Scheduler.Monitoring.Logging.Scope
{
    public class LogScope : ILogScope, IInfoSupplierSource
    {
        private readonly ILogSource _logSource;

        private readonly ITraceLogger<TraceLogFacility> _traceLogger;

        private readonly Type _type;

        private readonly Func<string> _prefix;

        private readonly ITaskInfoSupplier _taskInfoSupplier;

        private readonly IAppInfoSupplier _appInfoSupplier;

        private readonly IExecutorInfoSupplier _executorInfoSupplier;

        private readonly ISessionInfoSupplier _sessionInfoSupplier;

        private readonly IServiceInfoSupplier _serviceInfoSupplier;

        /// <summary>
        /// The public constructors start a root scope with no prefix and no suppliers.
        /// </summary>
        public LogScope(ILogSource logSource, ITraceLogger<TraceLogFacility> traceLogger)
            : this(logSource, traceLogger, null)
        {
        }

        public LogScope(ILogSource logSource, ITraceLogger<TraceLogFacility> traceLogger, Type type)
            : this(logSource, traceLogger, type, null, null, null, null, null, null)
        {
        }

        private LogScope(ILogSource logSource,
            ITraceLogger<TraceLogFacility> traceLogger,
            Type type,
            Func<string> prefix,
            ITaskInfoSupplier taskInfoSupplier,
            IAppInfoSupplier appInfoSupplier,
            IExecutorInfoSupplier executorInfoSupplier,
            ISessionInfoSupplier sessionInfoSupplier,
            IServiceInfoSupplier serviceInfoSupplier)
        {
            _logSource = logSource;
            _traceLogger = traceLogger;
            // Without an explicit type, the logger name falls back to this object's runtime type.
            _type = type ?? GetType();
            _prefix = prefix;
            _taskInfoSupplier = taskInfoSupplier;
            _appInfoSupplier = appInfoSupplier;
            _executorInfoSupplier = executorInfoSupplier;
            _sessionInfoSupplier = sessionInfoSupplier;
            _serviceInfoSupplier = serviceInfoSupplier;
            // _logSource is assigned first because QsLogManager reads it while these loggers are
            // built. Passing this lets each logger read the suppliers stored just above.
            System = new ScopedLog(
                QsLogManager,
                logSource.GetLogger(Facility.SchedulerManager, _type),
                _traceLogger,
                _prefix,
                this);
            Audit = new AuditLog(
                _logSource,
                _type,
                this);
            Service = new ServiceLog(
                _logSource,
                _type,
                this);
            TaskExecution = new ScopedLog(
                QsLogManager,
                logSource.GetLogger(Facility.TaskExecution, _type),
                _traceLogger,
                _prefix,
                this);
            Application = new ScopedLog(
                QsLogManager,
                logSource.GetLogger(Facility.Application, _type),
                _traceLogger,
                _prefix,
                this);
        }

        public IScopedLog System { get; }

        public IAuditLog Audit { get; }

        public IServiceLog Service { get; }

        public IScopedLog TaskExecution { get; }

        public IScopedLog Application { get; }

        public IQSLogManager QsLogManager => _logSource.LogManager;

        public ITaskInfoSupplier TaskInfoSupplier => _taskInfoSupplier;

        public IAppInfoSupplier AppInfoSupplier => _appInfoSupplier;

        public IExecutorInfoSupplier ExecutorInfoSupplier => _executorInfoSupplier;

        public ISessionInfoSupplier SessionInfoSupplier => _sessionInfoSupplier;

        public IServiceInfoSupplier ServiceInfoSupplier => _serviceInfoSupplier;

        /// <summary>
        /// Returns a new child scope and leaves this one unchanged. A null argument means the child
        /// inherits that supplier from this scope.
        /// </summary>
        public ILogScope SubScope(
            Type type,
            Func<string> prefix = null,
            ITaskInfoSupplier taskInfoSupplier = null,
            IAppInfoSupplier appInfoSupplier = null,
            IExecutorInfoSupplier executorInfoSupplier = null,
            ISessionInfoSupplier sessionInfoSupplier = null,
            IServiceInfoSupplier serviceInfoSupplier = null)
        {
            return new LogScope(
                _logSource,
                _traceLogger,
                type,
                (_prefix == null) ? prefix : (prefix == null) ? _prefix : () => string.Format(CultureInfo.InvariantCulture, "{0}, {1}",
                                _prefix(), prefix()),
                taskInfoSupplier ?? _taskInfoSupplier,
                appInfoSupplier ?? _appInfoSupplier,
                executorInfoSupplier ?? _executorInfoSupplier,
                sessionInfoSupplier ?? _sessionInfoSupplier,
                serviceInfoSupplier ?? _serviceInfoSupplier);
        }
    }
}
