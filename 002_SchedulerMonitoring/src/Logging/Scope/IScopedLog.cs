using System;
using Garvovex.Sense.Logging;

namespace Scheduler.Monitoring.Logging.Scope
{
    /// <summary>
    ///     Abstraction for writing log entries using a specific context (source)
    /// </summary>
    public interface IScopedLog : IQSBasicLog
    {
        /// <summary>
        ///     Is debug enabled
        /// </summary>
        bool DebugIsEnabled { get; }

        /// <summary>
        /// Checking first lets callers skip building trace text that would not be written.
        /// </summary>
        bool TraceIsActive(TraceLogFacility facility);

        /// <summary>
        /// Messages may carry format placeholders filled from parameters.
        /// </summary>
        void Debug(string message, params object[] parameters);

        void Info(string message, params object[] parameters);

        void Warn(string message, params object[] parameters);

        void Error(string message, params object[] parameters);

        void Fatal(string message, params object[] parameters);

        /// <summary>
        /// Place a message in the trace log.
        /// </summary>
        /// <param name="facility">The tracing facility (the kind of thing you are capturing information about)</param>
        /// <param name="message">The log message to output. Can contain formatting placeholders, which are resolved by <see cref="string.Format(string,object[])"/>./></param>
        /// <param name="parameters">A collection of parameters. If present, formats the message using <see cref="string.Format(string,object[])"/>.</param>
        void TraceInfo(TraceLogFacility facility,
            string message,
            params object[] parameters);

        /// <summary>
        /// Place a debug message in the trace log. Will only be output if Debug verbosity is set in Settings.
        /// </summary>
        /// <param name="facility">The tracing facility (the kind of thing you are capturing information about)</param>
        /// <param name="message">The log message to output. Can contain formatting placeholders, which are resolved by <see cref="string.Format(string,object[])"/>.</param>
        /// <param name="parameters">A collection of parameters. If present, formats the message using <see cref="string.Format(string,object[])"/>.</param>
        void TraceDebug(TraceLogFacility facility,
            string message,
            params object[] parameters);

        /// <summary>
        /// Writes straight to the console at the given level, with an optional exception.
        /// </summary>
        void Console(QSLogLevel level, string message, Exception ex = null);
    }
}
