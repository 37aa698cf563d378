using System;
using Garvovex.Sense.Logging;

namespace Scheduler.Monitoring.Logging.Scope
{
    /// <summary>
    ///     Utility class for task scoped logging.
    ///     Encapsulates logging specific to a task such as type or identifier of the task.
    /// </summary>
    public interface ILogScope : IInfoSupplierSource
    {


        /// <summary>
        ///     Log to the system log (GarvovexView Server log) using the log context supplied in the constructor.
        /// </summary>
        IScopedLog System { get; }

        /// <summary>
        ///     Log to the audit log.
        /// </summary>
        IAuditLog Audit { get; }

        /// <summary>
        ///     Log to the service log.
        /// </summary>
        IServiceLog Service { get; }

        /// <summary>
        /// Log task execution details
        /// </summary>
        IScopedLog TaskExecution { get; }

        /// <summary>
        /// Log application details.
        /// </summary>
        IScopedLog Application { get; }

        /// <summary>
        ///     Gets the log manager.
        /// </summary>
        IQSLogManager QsLogManager { get; }

        /// <summary>
        ///     Creates a sub log scope with a sub type as the logging delegate.
        ///     This method should always be used instead of the constructor.
        ///     The sub scope will inherit the current log information, such as type, id and execution id.
        /// </summary>
        /// <param name="type">The type to pass as the source object to log entries in the sub log</param>
        /// <param name="prefix">A prefix added to all log entries. The prefix will be separated from the log message with a dash.</param>
        /// <returns>A sub scope with the supplied type as logging source</returns>
        ILogScope SubScope(Type type,
                           Func<string> prefix = null,
                           ITaskInfoSupplier taskInfoSupplier = null,
                           IAppInfoSupplier appInfoSupplier = null,
                           IExecutorInfoSupplier executorInfoSupplier = null,
                           ISessionInfoSupplier sessionInfoSupplier = null,
                           IServiceInfoSupplier serviceInfoSupplier = null);
    }
}
