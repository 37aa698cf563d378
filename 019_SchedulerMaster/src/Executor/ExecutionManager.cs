/*
 * Creates task executions on slave schedulers, tracks them, and routes execution events from
 * slaves to the execution that owns each task. A new execution first reserves its app in
 * _activeApps, so a second execution for the same app id is refused while the first holds it. It
 * then obtains a slave, wraps it in an Executor and an Execution, and registers the execution
 * under the task id in _eventHandlerByTaskIndex. Incoming state changes, messages and archived
 * script logs are pushed onto _eventPipe and look up that handler when the pipe runs them; events
 * for tasks with no registered execution are only logged. Each execution gets a release callback
 * that removes its index entry and frees its app reservation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.Common;
using Scheduler.Communication.Settings;
using Scheduler.Core;
using Scheduler.Domain.Model;
using Scheduler.Master.Info;
using Scheduler.Master.Slave;
using Scheduler.Master.Util;
using Scheduler.Monitoring.Logging;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using Timeout = Scheduler.Master.Util.Timeout;

namespace Scheduler.Master.Executor
{
    using Task = System.Threading.Tasks.Task;
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", 
        Justification = "Singleton")]
    public class ExecutionManager : IExecutionManager
    {
        private readonly ILogScope _log;
        private readonly IExecutionStore _executionStore;
        private readonly ISettingsManager _settingsManager;
        private readonly ISlaveManager _slaveManager;
        private readonly TaskValueCache<License> _licenseCache;
        /// <summary>
        /// Event callbacks are queued on this pipe rather than run inline; ActivateEventListening,
        /// ActivateEventProcessing and Deactivate only call its Hold, Open and Close.
        /// </summary>
        private readonly ActionPipe _eventPipe = new ActionPipe();

        /// <summary>
        /// Ids of apps currently reserved by an execution; the set is also its own lock.
        /// </summary>
        private readonly HashSet<Guid> _activeApps = new HashSet<Guid>();
        /// <summary>
        /// Maps a task id to its current execution, so registering another execution for the same
        /// task id overwrites the entry; the dictionary is its own lock.
        /// </summary>
        private readonly Dictionary<Guid, IExecutionEventHandler> _eventHandlerByTaskIndex = new Dictionary<Guid, IExecutionEventHandler>();

        public ExecutionManager(ILogScope log, IExecutionStore executionStore, ISlaveManager slaveManager, 
            ISettingsManager settingsManager)
        {
            _log = log.SubScope(GetType());
            _executionStore = executionStore;
            _slaveManager = slaveManager;
            _settingsManager = settingsManager;
            // License lookups in VerifyExecutionElegibility share this cache, built with a
            // ten-second span.
            _licenseCache = new TaskValueCache<License>(TimeSpan.FromSeconds(10));
        }

        public void ActivateEventListening()
        {
            _eventPipe.Hold();
        }

        public void ActivateEventProcessing()
        {
            _eventPipe.Open();
        }

        public void Deactivate()
        {
            _eventPipe.Close();
        }

        public bool IsReservedApp(Guid appId)
        {
            lock (_activeApps)
            {
                return _activeApps.Contains(appId);
            }
        }

        /// <summary>
        /// Returns an executor for every slave.
        /// </summary>
        public List<IExecutor> GetAllExecutors()
        {
            // Each call builds fresh Executor wrappers over the slaves returned by the slave
            // manager, each receiving CreateResumedExecution as its factory.
            return _slaveManager
                .GetAll()
                .Select(slave => (IExecutor) new Executor(slave, CreateResumedExecution)).ToList();
        }

        /// <summary>
        /// Verifies eligibility, without any side effects.
        /// </summary>
        /// <returns>A task which completes if CreateNewExecution will have a chance of succeeding.</returns>
        public async Task VerifyExecutionElegibility(IExecutionController controller)
        {
            // With a controller, store access logs under the controller's scope and reports
            // communication failures to it; without one the shared store and
            // CancellationToken.None are used.
            IExecutionStore store = controller == null ? _executionStore : _executionStore.With(controller.LogScope);
            var license = await _licenseCache.Get(() => 
                store.LoadLicense(ex => controller?.ExecutionStoreCommunicationFailed(ex), controller?.CancellationToken ?? CancellationToken.None));
            // Checks run in a fixed order: license first, then a known master, then this
            // scheduler's own role, and the first to fail throws.
            if (license == null)
            {
                throw new ExecutorEligibilityException(
                    "Scheduler is not licensed. Not allowed to run Tasks",
                    "License not found",
                    LogConstants.NO_LICENSE);
            }

            if (_settingsManager.MasterScheduler == null)
            {
                throw new ExecutorEligibilityException(
                    "No Master Scheduler found to run task.",
                    "No Master Scheduler found", 
                    LogConstants.NOT_MASTER);
            }

            // Passes only for Master or MasterAndSlave; if LocalScheduler is null, both
            // comparisons see null, which equals neither enum value, so the check throws as not
            // master.
            if (_settingsManager.LocalScheduler?.Settings.SchedulerServiceType != SchedulerServiceTypeEnum.Master && 
                _settingsManager.LocalScheduler?.Settings.SchedulerServiceType != SchedulerServiceTypeEnum.MasterAndSlave)
            {
                throw new ExecutorEligibilityException(
                    "Scheduler is not Master. Not allowed to run Tasks",
                    "Scheduler is not Master", 
                    LogConstants.NOT_MASTER);
            }
        }

        public Task<IExecution> CreateNewExecution(TaskInfo taskInfo, IExecutionController controller)
        {
            return CreateNewExecutionImplementation(taskInfo, controller);
        }

        public void ExecutionStateChanged(Guid taskId, Guid executionId, Domain.Model.TaskExecutionStatus newState, string message)
        {
            _eventPipe.Push(() =>
            {
                // The handler is looked up when the pipe runs this action, not when the event
                // arrives, and each of the two lookups takes the index lock separately.
                if (GetExecutionForTask(taskId) == null)
                {
                    _log.System.Info("Received execution state for unknown task(id) {0}: {1}", taskId, newState);
                    return;
                }

                GetExecutionForTask(taskId).ExecutionStateChanged(executionId, newState, message);
            });
        }

        public void ExecutionMessageReceived(Guid taskId, Guid executionId, string message)
        {
            _eventPipe.Push(() =>
            {
                if (GetExecutionForTask(taskId) == null)
                {
                    _log.System.Info("Received execution message for unknown task(id) {0}: {1}", taskId, message);
                    return;
                }

                GetExecutionForTask(taskId).ExecutionMessageReceived(executionId, message);
            });

        }

        public void ExecutionScriptLogArchived(Guid taskId, Guid executionId, ArchivedScriptLog archivedScriptLog)
        {
            _eventPipe.Push(() =>
            {
                if (GetExecutionForTask(taskId) == null)
                {
                    _log.System.Info("Received execution script log reference for unknown task(id) {0}: {1}", taskId, archivedScriptLog.Id);
                    return;
                }

                GetExecutionForTask(taskId).ExecutionScriptLogArchived(executionId, archivedScriptLog);
            });
        }

        private async Task<IExecution> CreateNewExecutionImplementation(TaskInfo taskInfo, IExecutionController controller)
        {
            Slave.Slave node;
            App app = taskInfo.App;
            ILogScope log = controller?.LogScope.SubScope(GetType()) ?? _log;
            // A null app passes this check, because app?.ID is then null and null does not equal
            // Guid.Empty; only an app whose ID is the empty Guid is rejected.
            if (app?.ID == Guid.Empty)
            {
                throw new AppNotExecutableException(
                    FormatHelper.With("App {0} has empty ID", app.Name),
                    "App has no ID",
                    LogConstants.APP_NOT_FOUND);
            }

            // Records whether this call owns the reservation, so the catch frees the app only if
            // this call reserved it; a refused reservation belongs to another execution.
            bool appReserved = false;
            try
            {
                if (app != null)
                {
                    appReserved = ReserveApp(app);
                    if (!appReserved)
                    {
                        throw new AppNotExecutableException(
                            FormatHelper.With("TaskExecutionSession already exist for App {0}", app.Name),
                            "App already updating.",
                            LogConstants.TASK_EXECUTION_SESSION_EXIST_FOR_APP);
                    }
                }

                log.System.TraceInfo(TraceLogFacility.SlaveManagement, "Getting execution slave");
                // The controller's cancellation token, when there is one, is passed to the slave
                // lookup.
                node = await _slaveManager.GetExecutionSlave(taskInfo.Task, controller?.CancellationToken);
                
                if (node == null)
                {
                    throw new NoExecutorFoundException(
                        FormatHelper.With("No node found for task(name/id) {0}/{1}", taskInfo.Name, taskInfo.Id),
                        "No slave scheduler found");
                }

                log.System.TraceInfo(TraceLogFacility.SlaveManagement, "Getting slave service");
                Executor executor = new Executor(node, CreateResumedExecution);
                // The execution gets a timeout from the task's ExecutionTimeout and an abort
                // timeout from AbortTimeout; new executions pass Guid.Empty as execution id, while
                // resumed ones pass their existing id.
                Execution execution =
                    new Execution(log, taskInfo.Id, executor, controller, new Timeout(taskInfo.ExecutionTimeout),
                        AbortTimeout(executor, taskInfo),
                        () =>
                        {
                            lock (_eventHandlerByTaskIndex)
                            {
                                if (!_eventHandlerByTaskIndex.ContainsKey(taskInfo.Id))
                                    return; // avoid multiple releases if the execution does multiple terminal transitions
                                _eventHandlerByTaskIndex.Remove(taskInfo.Id);
                            }

                            // Reached only by the call that actually removed the entry, so the
                            // slave's TaskRemoved and the app release happen once per execution.
                            node.TaskRemoved();
                            ReleaseApp(app);
                        }, Guid.Empty);

                AddExecution(taskInfo, execution);

                // TaskAssigned is reached only after the execution is registered and nothing
                // before it has thrown; the release callback pairs it with TaskRemoved.
                node.TaskAssigned();
                return execution;
            }
            catch
            {
                // Any failure, including a missing slave, frees an app reserved above and then
                // rethrows.
                if (appReserved)
                {
                    ReleaseApp(app);
                }
                throw;
            }
        }

        /// <summary>
        /// Rebuilds an execution that already has an id for a given executor, reserving the app as
        /// a new execution does. It logs under the manager's own scope, does not call the slave
        /// manager, and releases through ReleaseExecution.
        /// </summary>
        private IExecution CreateResumedExecution(Guid executionId, IExecutor executor, TaskInfo taskInfo, IExecutionController controller)
        {
            bool appReserved = false;
            App app = taskInfo.App;

            try
            {
                if (app != null)
                {
                    appReserved = ReserveApp(app);
                    if (!appReserved)
                    {
                        throw new AppNotExecutableException(
                            FormatHelper.With("TaskExecutionSession already exist for App {0}", taskInfo.App.Name),
                            "App already updating.",
                            LogConstants.TASK_EXECUTION_SESSION_EXIST_FOR_APP);
                    }
                }

                Execution execution = new Execution(
                    _log,
                    taskInfo.Id,
                    executor,
                    controller,
                    new Timeout(taskInfo.ExecutionTimeout),
                    AbortTimeout(executor, taskInfo),
                    () =>
                    {
                        ReleaseExecution(taskInfo, app);
                    },
                    executionId);

                AddExecution(taskInfo, execution);

                return execution;
            }
            catch
            {
                if (appReserved)
                {
                    ReleaseApp(app);
                }
                throw;
            }
        }

        private Timeout AbortTimeout(IExecutor executor, TaskInfo taskInfo)
        {
            // let the shorter of the engine and the tasks's timeout run the abort clock
            TimeSpan engineTimeout = executor.Info.GetEngineTimeout();
            TimeSpan executionTimeout = taskInfo.ExecutionTimeout;
            // With an engine timeout of 5 minutes and a task timeout of 30, the abort clock gets 5
            // minutes; on a tie the task's value is used, which has the same length.
            return new Timeout(engineTimeout < executionTimeout ? engineTimeout : executionTimeout);
        }

        private void AddExecution(TaskInfo task, IExecutionEventHandler execution)
        {
            lock (_eventHandlerByTaskIndex)
            {
                // Indexer assignment, so an id already present is overwritten instead of throwing.
                _eventHandlerByTaskIndex[task.Id] = execution;
            }
        }

        private IExecutionEventHandler GetExecutionForTask(Guid taskId)
        {
            IExecutionEventHandler handler;
            lock (_eventHandlerByTaskIndex)
            {
                // Leaves handler null for an unknown task id, which the event actions log as an
                // unknown task.
                _eventHandlerByTaskIndex.TryGetValue(taskId, out handler);
            }
            return handler;
        }

        private void ReleaseExecution(TaskInfo task, App app)
        {
            lock (_eventHandlerByTaskIndex)
            {
                // Removes without a presence check; removing an absent task id does nothing.
                _eventHandlerByTaskIndex.Remove(task.Id);
            }

            ReleaseApp(app);
        }

        /// <summary>
        /// The check and the add happen under one lock, so two concurrent calls for the same app id
        /// cannot both succeed; a null app returns false, though both callers test for null first.
        /// </summary>
        private bool ReserveApp(App app)
        {
            if (app != null)
            {
                lock (_activeApps)
                {
                    if (_activeApps.Contains(app.ID))
                        return false;

                    _activeApps.Add(app.ID);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null app is ignored, matching executions created without an app.
        /// </summary>
        private void ReleaseApp(App app)
        {
            if (app != null)
            {
                lock (_activeApps)
                {
                    _activeApps.Remove(app.ID);
                }
            }
        }
    }
}
