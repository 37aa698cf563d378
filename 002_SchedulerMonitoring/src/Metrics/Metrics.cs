/*
 * Records scheduler events as performance counter changes and, for some events, an Info line on
 * the System log. Each method adjusts one or two counters by name in a shared
 * PerformanceCounterPool. With makes a copy bound to a different log scope but keeps the same
 * pool, so all copies add to the same totals. GetPerformanceCounters turns the pool's current
 * values into the list returned through IMetricsResource.
 */
using System.Collections.Generic;
using System.Linq;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Resource;
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Metrics
{
    internal class Metrics : IMetrics, IMetricsResource
    {
        private readonly ILogScope _log;
        /// <summary>
        /// Shared by every instance made through With, and created once by the public constructor.
        /// </summary>
        private readonly PerformanceCounterPool _performanceCounterPool;

        public Metrics(ILogScope logScope)
            : this(logScope, new PerformanceCounterPool(() => logScope.QsLogManager))
        {
        }

        private Metrics(ILogScope logScope, PerformanceCounterPool performanceCounters)
        {
            _performanceCounterPool = performanceCounters;
            // The log scope is narrowed to this class, so each copy made by With gets its own
            // sub-scope of the scope it was given.
            _log = logScope.SubScope(this.GetType());
        }

        public IMetrics With(ILogScope logScope)
        {
            return new Metrics(logScope, _performanceCounterPool);
        }

        public void TaskAttemptedStart()
        {
            // The name strings must match the PerformanceCounterPool constants exactly. An unknown
            // name makes the pool's lookup throw, which disables every counter from then on.
            _performanceCounterPool.IncrementCounter("# tasks we've attempted to start", 1);
            _log.System.Info("Attempting to start task");
        }

        public void TaskAttemptedStop()
        {
            _performanceCounterPool.IncrementCounter("# tasks we've attempted to stop", 1);
            _log.System.Info("Attempting to stop task");
        }

        public void SlaveConnected()
        {
            _performanceCounterPool.IncrementCounter("# of connected slaves", 1);
            _log.System.Info("Slave connected");
        }

        public void SlaveDisconnected()
        {
            // Decrements the same counter that SlaveConnected increments, so the counter tracks
            // the current count: 3 connects and 1 disconnect leave 2.
            _performanceCounterPool.IncrementCounter("# of connected slaves", -1);
            _log.System.Info("Slave disconnected");
        }

        /// <summary>
        /// Master connections are only logged, because the pool has no counter for them.
        /// </summary>
        public void MasterConnected()
        {
            _log.System.Info("Master connected");
        }

        public void MasterDisconnected()
        {
            _log.System.Info("Master disconnected");
        }

        public void TaskCompletedMaster()
        {
            // A completion moves a task out of the running gauge and into the cumulative completed
            // total. TaskStartedMaster adds 1, so three starts followed by one completion and one
            // failure leave the running counter at 1.
            _performanceCounterPool.IncrementCounter("# of running tasks as understood by the master", -1);
            _performanceCounterPool.IncrementCounter("# of tasks the master has acknowledged as completed", 1);
        }

        public void TaskCompletedSlave()
        {
            // Same pattern as the master methods, but on the slave's own counters, which change
            // independently of the master's.
            _performanceCounterPool.IncrementCounter("# of running tasks on the slave", -1);
            _performanceCounterPool.IncrementCounter("# of tasks that has completed successfully when executed by the slave", 1);
        }

        public void TaskFailedMaster()
        {
            _performanceCounterPool.IncrementCounter("# of running tasks as understood by the master", -1);
            _performanceCounterPool.IncrementCounter("# of tasks the master has acknowledged as failed", 1);
        }

        public void TaskFailedSlave()
        {
            _performanceCounterPool.IncrementCounter("# of running tasks on the slave", -1);
            _performanceCounterPool.IncrementCounter("# of tasks that has failed when executed by the slave", 1);
        }

        public void TaskMessagesMaster()
        {
            _performanceCounterPool.IncrementCounter("# of task messages received by the master", 1);
        }

        public void TaskMessagesSlave()
        {
            _performanceCounterPool.IncrementCounter("# of task messages dispatched by the slave", 1);
        }

        public void TaskStartedMaster()
        {
            _performanceCounterPool.IncrementCounter("# of running tasks as understood by the master", 1);
        }

        public void TaskStartedSlave()
        {
            _performanceCounterPool.IncrementCounter("# of running tasks on the slave", 1);
        }

        public void RetryTask()
        {
            _performanceCounterPool.IncrementCounter("# of task retries", 1);
        }

        public void SettingUpdate()
        {
            _performanceCounterPool.IncrementCounter("# of times the settings has been updated", 1);
        }

        public void EngineStarted()
        {
            _performanceCounterPool.IncrementCounter("# of running engines", 1);
        }

        public void EngineStopped()
        {
            _performanceCounterPool.IncrementCounter("# of running engines", -1);
        }

        public void ProcessStarted()
        {
            _performanceCounterPool.IncrementCounter("# of running processes", 1);
        }

        public void ProcessStopped()
        {
            _performanceCounterPool.IncrementCounter("# of running processes", -1);
        }

        public List<SimplePerformanceCounter> GetPerformanceCounters()
        {
            // Builds a new list on each call. Once the pool has disabled its counters, every value
            // comes back as 0.
            return _performanceCounterPool
                .GetCounterValues()
                .Select(counter => new SimplePerformanceCounter(){Name = counter.Key, Value = counter.Value}).ToList();
        }
    }
}
