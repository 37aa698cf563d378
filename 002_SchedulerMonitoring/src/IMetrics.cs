/*
 * Metrics surface that also serves the performance counter endpoint through IMetricsResource. Each
 * void method records one scheduler event. Several come in start/stop or connect/disconnect pairs,
 * and task starts, completions, failures and messages each have separate master and slave
 * variants.
 */
using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Resource;

namespace Scheduler.Monitoring
{
    /// <summary>
    ///     Metric factory interface
    /// </summary>
    public interface IMetrics : IMetricsResource
    {
        /// <summary>
        /// Returns an IMetrics instance tied to the given log scope.
        /// </summary>
        IMetrics With(ILogScope logScope);

        void TaskAttemptedStart();

        void TaskAttemptedStop();

        void SlaveConnected();

        void SlaveDisconnected();

        void MasterConnected();

        void MasterDisconnected();

        void TaskCompletedMaster();

        void TaskCompletedSlave();

        void TaskFailedMaster();

        void TaskFailedSlave();

        void TaskMessagesMaster();

        void TaskMessagesSlave();

        void TaskStartedMaster();

        void TaskStartedSlave();

        void RetryTask();

        void SettingUpdate();

        void EngineStarted();

        void EngineStopped();

        void ProcessStarted();

        void ProcessStopped();


    }
}
