/*
 * Manages the lifecycle of one scheduled task on the master. Each public operation is queued as a
 * named event on an EntityEventProcessor, which also supplies the retry flag, cancellation token
 * and failure handling. Task configuration is loaded from the task store into a TaskInfo, which
 * keeps its operational fields across reloads and gets its next execution time recomputed. A
 * TaskSession is created to start, resume or reset an execution, and it calls back here for
 * preconditions, new executions, result storage and its own removal. LoadNew or LoadExisting has
 * to succeed before Start, Stop or the schedule handlers run, because those handlers dereference
 * TaskInfo.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Domain.Model;
using Scheduler.Master.Executor;
using Scheduler.Master.Info;
using Scheduler.Master.Util;
using Scheduler.Monitoring;
using Scheduler.Monitoring.Logging;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Task
{
    /// <summary>
    /// Responsible for
    /// - dealing with tasks store
    /// - executions starting/handling/stopping
    /// - reloading and rescheduling task when it changes
    /// </summary>
    public class MasterTask : ITask, ITaskInfoSupplier, IAppInfoSupplier, IExecutionController
    {
        private const TraceLogFacility TASKS = TraceLogFacility.Tasks;

        private readonly IClock _clock;
        private readonly ILogScope _log;
        private readonly IMetrics _metrics;
        private readonly IExecutionManager _executionManager;
        private readonly ITaskStore _taskStore;

        /// <summary>
        /// Called with this task and a delete flag. In LoadNew, a true result with delete false
        /// means the manager has dropped the task, so loading is abandoned.
        /// </summary>
        private readonly Func<MasterTask, /* delete = */ bool, bool> _removeFromManagerFunc;
        /// <summary>
        /// Invoked with the session id, progress and user when Start triggers a session and when a
        /// session removes itself.
        /// </summary>
        private readonly Action<MasterTask, Guid, TaskSessionProgress, IUserInfo> _sessionProgressListener;

        private readonly ITaskSessionProgressTranslator _progressTranslator;

        /// <summary>
        /// Serialises all operations on this task. It owns the cancellation token handed to the
        /// task store and calls LoadInfo when it needs to reload.
        /// </summary>
        private readonly EntityEventProcessor _eventProcessor;

        /// <summary>
        /// Each of the three locks guards one field (_added, _session, _taskInfo), and only for a
        /// single read or write through its property.
        /// </summary>
        private readonly object _addedLock = new object();
        private readonly object _sessionLock = new object();

        // Task is loaded at creation time as schedulers should be aware of all tasks
        // Scheduler has to know about all tasks to exclude tasks triggered by another task
        private bool _added;

        /// <summary>
        /// Stays null until InitInfo loads the task; LoadInfo treats a null value as a task that
        /// has already been deleted.
        /// </summary>
        private TaskInfo _taskInfo;
        /// <summary>
        /// Holds a value while a session is active; Start will not create a second session while
        /// one is set.
        /// </summary>
        private TaskSession _session;
        private readonly object _payloadLock = new object();

        public MasterTask(IClock clock,
                    ILogScope logScope,
                    IMetrics metrics,
                    IExecutionManager executionManager,
                    Func<ILogScope, Action<Exception>, CancellationToken, ITaskStore> taskStoreFactory,
                    Func<MasterTask, /* delete = */ bool, bool> removeFromManagerFunc,
                    Action<MasterTask, Guid, TaskSessionProgress, IUserInfo> sessionProgressListener,
                    Guid id,
                    ITaskSessionProgressTranslator progressTranslator,
            TimeSpan? resetRetryInterval = null)
        {
            _clock = clock;
            Id = id;
            // Passing this as task and app info supplier lets log entries carry the id, name and
            // app of the current TaskInfo.
            _log = logScope.SubScope(GetType(), taskInfoSupplier: this, appInfoSupplier: this);
            _metrics = metrics.With(_log);
            _executionManager = executionManager;
            // The reload callback is LoadInfo, and the deletion callback deletes this task on
            // behalf of the scheduler user.
            _eventProcessor = new EntityEventProcessor(
                _clock,
                _log.SubScope(GetType(), () => $"For task {Id}"),
                LoadInfo,
                async x =>
                {
                    await Delete(UserInfo.SchedulerUser);
                },
                resetRetryInterval);
            // The store is built after the event processor so that its failures reach
            // HandleFailure and it observes the processor's cancellation token.
            _taskStore = taskStoreFactory(_log, _eventProcessor.HandleFailure, _eventProcessor.CancellationToken);
            _removeFromManagerFunc = removeFromManagerFunc;
            _sessionProgressListener = sessionProgressListener;
            _progressTranslator = progressTranslator;
        }

        public ILogScope LogScope => _log;

        public void SupplyTaskInfo(out Guid id, out string name)
        {
            id = Id;
            name = Name;
        }

        /// <summary>
        /// Before any TaskInfo is loaded, this reports Guid.Empty and a null name.
        /// </summary>
        public void SupplyAppInfo(out Guid appId, out string appName)
        {
            var taskInfo = TaskInfo;
            if (taskInfo != null)
            {
                taskInfo.SupplyAppInfo(out appId, out appName);
            }
            else
            {
                appId = Guid.Empty;
                appName = null;
            }
        }

        public Guid Id { get; }

        /// <summary>
        /// Returns "&lt;unknown&gt;" until a TaskInfo has been loaded.
        /// </summary>
        public string Name => TaskInfo?.Task.Name ?? "<unknown>";

        internal bool WasAdded
        {
            get
            {
                lock (_addedLock)
                {
                    return _added;
                }
            }
            set
            {
                lock (_addedLock)
                {
                    _added = value;
                }
            }
        }

        private TaskSession Session
        {
            get
            {
                lock (_sessionLock)
                {
                    return _session;
                }
            }
            set
            {
                lock (_sessionLock)
                {
                    _session = value;
                }
            }
        }

        private TaskInfo TaskInfo
        {
            get
            {
                lock (_payloadLock)
                {
                    return _taskInfo;
                }
            }
            set
            {
                lock (_payloadLock)
                {
                    _taskInfo = value;
                }
            }
        }

        /// <summary>
        /// Returns Guid.Empty when no session is active.
        /// </summary>
        public Guid CurrentSessionId()
        {
            return Session?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// Loads the task by Id. If the store returns null or throws on the first load, and the
        /// manager agrees to drop it, the processor's deletion is started without awaiting and the
        /// result is false. Otherwise the result comes from InitInfo.
        /// </summary>
        public async Task<bool> LoadNew()
        {
            return await _eventProcessor.AddEvent(
                "Load New Task",
                async retry =>
                {
                    _log.System.Info("Loading new task");

                    Domain.Model.ITask domainTask = null;

                    if (!WasAdded)
                    {
                        try
                        {
                            domainTask = await _taskStore.LoadTask(Id);

                            // removal during init
                            // if it wasn't deleted, then mark it as "added" and continue
                            if (domainTask == null && _removeFromManagerFunc(this, false))
                            {
                                TaskUtil.Separate(_eventProcessor.Delete(x => System.Threading.Tasks.Task.FromResult<object>(null)));
                                return false;
                            }

                            WasAdded = true;
                        }
                        catch (Exception)
                        {
                            // If the manager keeps the task, WasAdded stays false, domainTask
                            // stays null and the load is retried below; an exception from that
                            // second load propagates to the event processor.
                            if (_removeFromManagerFunc(this, false))
                            {
                                TaskUtil.Separate(_eventProcessor.Delete(x => System.Threading.Tasks.Task.FromResult<object>(null)));
                                return false;
                            }
                        }
                    }

                    // NOTE temporal workaround. Some of above could be reloaded after/during deletion, see manager.DeleteTask
                    // store is nulling during deletion, in the worst case - load again and delete here
                    if (domainTask == null)
                    {
                        domainTask = await _taskStore.LoadTask(Id);
                    }

                    return await InitInfo(domainTask);
                },
                false);
        }

        /// <summary>
        /// Uses a domain task that the caller has already loaded. With sessionInfo, the persisted
        /// session is resumed. Without it, an unfinished last result is reset through a temporary
        /// session that is then discarded. Cancellation is checked between steps and also triggers
        /// Deactivate.
        /// </summary>
        public async Task<bool> LoadExisting(Domain.Model.ITask domainTask, ExecutionSession sessionInfo, IExecutor executor, CancellationToken? cancellation = null)
        {
            return await DeactivateIfCancelled(_eventProcessor.AddEvent<bool>(
                "Load Existing Task",
                async retry =>
                {
                    TaskUtil.CancelIfRequested(cancellation, "Load existing cancelled");

                    _log.System.Info("Loading existing task");                    

                    if (await InitInfo(domainTask))
                    {
                        TaskUtil.CancelIfRequested(cancellation, "Load existing cancelled");

                        if (sessionInfo != null)
                        {
                            InitializeSession(new UserInfo(sessionInfo.User));

                            TaskUtil.CancelIfRequested(cancellation, "Load existing cancelled before session resumption");

                            // The executor builds the resumed execution for the stored session id;
                            // a null executor gives a null execution.
                            await Session.Resume(sessionInfo, () => executor?.CreateResumedExecution(sessionInfo.ID, TaskInfo, this));
                        }
                        else
                        {
                            // Example: the last result is still in a non-terminal status and no
                            // session was persisted. ResetResult is run on that result's id, and
                            // the finally block clears Session even if the reset throws, so Start
                            // can create a fresh session later.
                            if (TaskInfo.LastExecutionResult != null && !TaskInfo.LastExecutionResult.Status.IsTerminal())
                            {
                                // Init Task State Machine for Manual Reloading

                                try
                                {
                                    InitializeSession(UserInfo.SchedulerUser);
                                    await Session.ResetResult(TaskInfo.LastExecutionResult.ID);
                                }
                                finally
                                {
                                    if (Session != null)
                                    {
                                        Session = null;
                                    }
                                }
                            }
                        }

                        return true;
                    }
                    else
                    {
                        return false;
                    }
                },
                false),
                cancellation);
        }

        /// <summary>
        /// Cancellation is registered only while the task is awaited. If it fires, Deactivate runs
        /// separately with its exceptions ignored. With no token, nothing is registered.
        /// </summary>
        private async Task<T> DeactivateIfCancelled<T>(Task<T> task, CancellationToken? cancellation)
        {
            using (cancellation?.Register(() =>
            {
                _log.System.Info("Deactiving on cancellation");
                TaskUtil.Separate(TaskUtil.RunShort(async () => await Deactivate().IgnoreException()));
            }))
            {
                return await task;
            }
        }

        /// <summary>
        /// Queues an event with no action of its own; its only effect comes from how the processor
        /// handles checkUpdated.
        /// </summary>
        public System.Threading.Tasks.Task ConfigurationChanged()
        {
            return _eventProcessor.AddEvent<object>(
                "Updated",
                null,
                checkUpdated: true);
        }

        /// <summary>
        /// Recomputes the next execution time, which is written to the store only if it changed.
        /// </summary>
        public System.Threading.Tasks.Task ScheduleChanged()
        {
            return _eventProcessor.AddEvent<object>(
                "Update Next Execution",
                async retry =>
                {
                    _log.System.Debug("Updating schedule");
                    await UpdateNextExecutionTime();
                    return null;
                },
                false);
        }

        /// <summary>
        /// In both branches the manager is told to remove the task with delete true. When a session
        /// exists, it is then aborted with the DeletedTask reason.
        /// </summary>
        public System.Threading.Tasks.Task Delete(IUserInfo user)
        {
            return _eventProcessor.Delete(async retry =>
            {
                _log.System.Info("Handling deletion");

                if (Session != null)
                {
                    _log.System.Info("Aborting session after deletion");
                    _removeFromManagerFunc(this, true);
                    await Session.Abort(user, AbortReasonEnum.DeletedTask);
                }
                else
                {
                    _removeFromManagerFunc(this, true);
                }
            });
        }

        /// <summary>
        /// Full shutdown of the processor, with no extra action.
        /// </summary>
        public System.Threading.Tasks.Task Shutdown()
        {
            return _eventProcessor.Shutdown(quick: false, shutdownAction: () => { });
        }

        /// <summary>
        /// Quick shutdown that also drops any active session.
        /// </summary>
        public System.Threading.Tasks.Task Deactivate()
        {
            return _eventProcessor.Shutdown(quick: true, shutdownAction: () => { Session?.Drop(); });
        }

        /// <summary>
        /// Asks the store for the next execution time of the current task and writes it only when
        /// it differs from the stored value. Cancellation is checked after the lookup and before
        /// the write. TaskInfo must already be loaded.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateNextExecutionTime(CancellationToken? cancellation = null)
        {
            var nextExecTime = await _taskStore.LoadNextTaskExecutionTime(TaskInfo.Task);

            TaskUtil.CancelIfRequested(cancellation, "Execution time update cancelled.");

            if (nextExecTime != TaskInfo.NextExecutionTime)
            {
                _log.System.Debug($"Storing next execution time: {nextExecTime}");
                await UpdateOperational(null, nextExecTime);
            }
            else
            {
                _log.System.Debug("Not storing next execution time, already correct");
            }
        }

        /// <summary>
        /// A null user defaults to the scheduler user. Returns the new session id, or Guid.Empty
        /// when no session was started.
        /// </summary>
        public Task<Guid> Start(IUserInfo user)
        {
            user = user ?? UserInfo.SchedulerUser;

            return _eventProcessor.AddEvent(
                "Start",
                async retry =>
                {
                    _log.System.Info("Starting task");

                    var session = Session;
                    if (session == null)
                    {
                        _log.System.Info("Initializing session");
                        InitializeSession(user);

                        _log.System.Info("Starting session");
                        await Session.Start(TaskInfo);

                        // Session can become null during Start if the session removes itself
                        // through HandleSessionRemoval. In that case the id is Guid.Empty and no
                        // Triggered progress is reported.
                        var id = Session?.Id ?? Guid.Empty;
                        if (id != Guid.Empty)
                        {
                            _sessionProgressListener(this, id, TaskSessionProgress.Triggered, user);
                        }

                        return id;
                    }
                    else
                    {
                        // On a retried event, an existing session is reported by its id instead of
                        // being treated as a conflict.
                        if (retry)
                        {
                            return session.Id;
                        }

                        _log.System.Info("Cannot start task, already active");
                        _log.Audit.Log((UseCase)141, null, null, null, "Found active session for Task. Task not started", null, LogConstants.FOUND_ACTIVE_SESSION, null, null, null, null);
                        return Guid.Empty;
                    }
                },
                checkUpdated: true);
        }

        /// <summary>
        /// A null user defaults to the scheduler user; a running session is aborted with the Manual
        /// reason.
        /// </summary>
        public System.Threading.Tasks.Task Stop(IUserInfo user)
        {
            user = user ?? UserInfo.SchedulerUser;

            return _eventProcessor.AddEvent<object>(
                "Stop",
                async retry =>
                {
                    _log.System.Info("Stopping task");
                    if (Session != null)
                    {
                        await Session?.Abort(user, AbortReasonEnum.Manual);
                    }
                    else
                    {
                        _log.System.Info("Failed to stop, no active session");
                    }

                    return null;
                },
                false);
        }

        public System.Threading.Tasks.Task ExecutionStateChanged(IExecution execution, TaskExecutionStatus newState, string message)
        {
            return _eventProcessor.AddEvent<object>(
                $"Execution State Changed to {newState}",
                async retry =>
                {
                    // Execution callbacks are forwarded to the active session; with no session
                    // they are only logged as a warning.
                    await UpdateSession(s => s.HandleExecutionStateChange(execution, newState, message));
                    return null;
                },
                false);
        }

        public System.Threading.Tasks.Task ExecutionMessageReceived(IExecution execution, string message)
        {
            return _eventProcessor.AddEvent<object>(
                "Message",
                async retry =>
                {
                    _metrics.TaskMessagesMaster();
                    await UpdateSession(s => s.HandleExecutionMessage(execution, message));
                    return null;
                },
                false);
        }

        public System.Threading.Tasks.Task ExecutionScriptLogArchived(IExecution execution, ArchivedScriptLog archivedScriptLog)
        {
            return _eventProcessor.AddEvent<object>(
                "Log Archived",
                async retry =>
                {
                    await UpdateSession(s => s.HandleExecutionScriptLogArchived(execution, archivedScriptLog));
                    return null;
                },
                false);
        }

        /// <summary>
        /// Runs the action against the current session, or logs a warning when there is none.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateSession(Func<TaskSession, System.Threading.Tasks.Task> action)
        {
            if (Session != null)
            {
                await action(Session);
            }
            else
            {
                _log.System.Warn("Received execution update for non-existing session");
            }
        }

        /// <summary>
        /// Handed to each TaskSession and run before an execution. It signals failure by throwing:
        /// first from the execution manager's eligibility check, then for a disabled task, then for
        /// retries. Example: with MaxRetries 3, retry 3 passes and retry 4 throws
        /// MaxRetriesReachedException.
        /// </summary>
        private async System.Threading.Tasks.Task CheckExecutionPreconditions(int retry)
        {
            _log.System.TraceInfo(TASKS, "Verifying execution eligibility");

            await _executionManager.VerifyExecutionElegibility(this);

            if (!TaskInfo.Task.Enabled)
            {
                throw new TaskDisabledException("Task is disabled");
            }

            if (retry > TaskInfo.Task.MaxRetries)
            {
                throw new MaxRetriesReachedException($"Max retries reached ({TaskInfo.Task.MaxRetries})");
            }
        }

        public CancellationToken CancellationToken => _eventProcessor.CancellationToken;

        /// <summary>
        /// Failures from the execution store are passed to the event processor's failure handling.
        /// </summary>
        public void ExecutionStoreCommunicationFailed(Exception ex)
        {
            _eventProcessor.HandleFailure(ex);
        }

        /// <summary>
        /// Queues the timeout without awaiting it; the event does nothing if no session exists when
        /// it runs.
        /// </summary>
        public void ExecutionTimeout(IExecution execution)
        {
            _log.System.TraceInfo(TASKS, "Handling session timeout");

            _eventProcessor.AddEvent<object>(
                "Timeout",
                async eventRetry =>
                {
                    if (_session != null)
                    {
                        await _session.ExecutionTimeout(execution);
                    }

                    return null;
                },
                checkUpdated: false);
        }

        /// <summary>
        /// Same pattern as ExecutionTimeout, but it forwards an abort timeout to the session.
        /// </summary>
        public void ExecutionAbortTimeout(IExecution execution)
        {
            _log.System.TraceInfo(TASKS, "Handling execution abort timeout");

            _eventProcessor.AddEvent<object>(
                "Timeout",
                async eventRetry =>
                {
                    if (_session != null)
                    {
                        await _session.AbortTimeout(execution);
                    }

                    return null;
                },
                checkUpdated: false);
        }

        /// <summary>
        /// Callback for TaskSession: it records the new result on the shared TaskInfo and then
        /// persists the operational data.
        /// </summary>
        private async System.Threading.Tasks.Task HandleNewExecutionResult(ExecutionResult newExecutionResult)
        {
            _log.System.TraceInfo(TASKS, "Update latest task result");

            TaskInfo.UpdateOperational(newExecutionResult);
            await _taskStore.UpdateTaskOperational(TaskInfo);
        }

        /// <summary>
        /// Callback for TaskSession: Session is cleared only if the caller is the current session,
        /// but the listener is notified in either case.
        /// </summary>
        private void HandleSessionRemoval(TaskSession session, TaskSessionProgress progress, IUserInfo user)
        {
            _log.System.TraceInfo(TASKS, "Handling session removal");

            if (session == Session)
            {
                Session = null;
            }
            else
            {
                _log.System.Error("Internal error: non-associated session trying to delete itself.");
            }

            _sessionProgressListener(this, session.Id, progress, user);
        }

        /// <summary>
        /// A null domain task skips the store lookup. If no TaskInfo is found, the task is removed
        /// from the manager with delete true, the processor's deletion is started without awaiting
        /// and false is returned.
        /// </summary>
        private async Task<bool> InitInfo(Domain.Model.ITask domainTask, CancellationToken? cancellation = null)
        {
            // NOTE first try to check presence, then Delete does not need to wait in queue
            var taskInfo = domainTask == null ? null : await _taskStore.LoadTaskInfo(domainTask.ID, domainTask.TaskType);
            if (taskInfo != null)
            {
                await UpdateInfo(taskInfo, cancellation);
                return true;
            }
            else
            {
                _removeFromManagerFunc(this, true);
                TaskUtil.Separate(_eventProcessor.Delete(x => System.Threading.Tasks.Task.FromResult<object>(null)));
                return false;
            }
        }

        /// <summary>
        /// Reload callback for the event processor. It returns true when there is nothing to reload
        /// because TaskInfo is null, and false when the store no longer has the task. With reset,
        /// it also reloads the persisted execution session and resets the current session, if any,
        /// to it.
        /// </summary>
        private async Task<bool> LoadInfo(bool reset = false)
        {
            var oldTaskInfo = TaskInfo;

            if (oldTaskInfo == null)
            {
                // already deleted
                return true;
            }

            _log.System.TraceInfo(TASKS, "Loading task info");
            var taskInfo = await _taskStore.LoadTaskInfo(oldTaskInfo.Task.ID, oldTaskInfo.Task.TaskType);

            if (taskInfo == null)
            {
                return false;
            }

            _log.System.TraceInfo(TASKS, "Updating task info");
            await UpdateInfo(taskInfo);

            if (reset)
            {
                _log.System.TraceInfo(TASKS, "Resetting task info");
                var sessionInfo = await _taskStore.LoadExecutionSessionForTask(Id);
                var resetSessionTask = Session?.Reset(sessionInfo);
                if (resetSessionTask != null)
                {
                    await resetSessionTask;
                }
            }

            return true;
        }

        /// <summary>
        /// The freshly loaded configuration takes over the last result and next execution time of
        /// the previous TaskInfo, so a reload does not lose operational state. The next execution
        /// time is then recomputed without the cancellation token.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateInfo(TaskInfo taskInfo, CancellationToken? cancellation = null)
        {
            _log.System.Debug("Loaded new configuration");
            var oldTaskInfo = TaskInfo;
            if (oldTaskInfo != null)
            {
                taskInfo.UpdateOperational(oldTaskInfo.LastExecutionResult, oldTaskInfo.NextExecutionTime);
            }

            TaskInfo = taskInfo;

            TaskUtil.CancelIfRequested(cancellation, "Update information cancelled.");

            await UpdateNextExecutionTime();
        }

        /// <summary>
        /// Changes the shared TaskInfo in place and then writes it to the store.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateOperational(ExecutionResult latestResult = null, DateTime? nextExecutionTime = null)
        {
            TaskInfo.UpdateOperational(latestResult, nextExecutionTime);
            await _taskStore.UpdateTaskOperational(TaskInfo);
        }

        /// <summary>
        /// The execution factory reads TaskInfo when it is called, so an execution created after a
        /// reload uses the reloaded configuration.
        /// </summary>
        private void InitializeSession(IUserInfo user)
        {
            Session = new TaskSession(_clock, _log, _metrics, _taskStore, CheckExecutionPreconditions, () => _executionManager.CreateNewExecution(TaskInfo, this), user, HandleNewExecutionResult, HandleSessionRemoval, _progressTranslator);
        }
    }
}
