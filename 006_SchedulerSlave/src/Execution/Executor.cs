/*
 * Runs one scheduler task for one execution and relays its outcome. The constructor builds an
 * ExecutionContext and hands it to the task, which calls back through it to report state changes,
 * messages, archived logs, success or failure. The context forwards these to the master client and
 * records metrics. On success or failure it calls back into Executor, which raises
 * ExecutionFinished so the execution manager can drop the executor. Start and Abort run the task's
 * Execute and Abort off the calling thread.
 */
using System;
using System.Threading.Tasks;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Communication.Wrapper.Master;
using Scheduler.Domain.Model;
using Scheduler.Monitoring;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using Scheduler.Slave.Master;
using Scheduler.Slave.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Slave.Execution
{
    /// <summary>
    /// Raised with the execution id first and the task id second.
    /// </summary>
    public delegate void ExecutionFinishedEventHandler(Guid executionId, Guid taskId);

    internal class Executor : IExecutor
    {
        private readonly ILogScope _log;
        private readonly ExecutionContext _context;

        public ISchedulerTask SchedulerTask { get; }
        public Guid ExecutionId { get; }
        public IUserInfo User { get; }

        public event ExecutionFinishedEventHandler ExecutionFinished;

        public Executor(IExecutionSession executionSession, ISchedulerTask task, IMasterManager masterManager, IMetrics metrics, ILogScope logScope)
        {
            this._log = logScope.SubScope(GetType(), null, task, sessionInfoSupplier: executionSession);
            SchedulerTask = task;
            ExecutionId = executionSession.Id;
            User = executionSession.User;

            // The context receives OnExecutionFinished as its completion callback, so a terminal
            // report from the task reaches this executor's subscribers.
            _context = new ExecutionContext(_log, masterManager, metrics, OnExecutionFinished, task, ExecutionId);
            // Set in the constructor, so the context is in place before Start calls Execute.
            SchedulerTask.SetContext(_context);
        }

        /// <summary>
        /// Raised on completion reported through the context and for a disabled task in Start; with
        /// no subscribers, nothing happens.
        /// </summary>
        public void OnExecutionFinished()
        {
            _log.System.Info("Task finished");
            ExecutionFinished?.Invoke(ExecutionId, SchedulerTask.Id);
        }

        /// <summary>
        /// Per-execution channel from the task to the master. Every outbound call except archived
        /// logs is queued and not awaited.
        /// </summary>
        public class ExecutionContext : IExecutionContext
        {
            private readonly ILogScope _log;
            private readonly IMasterManager _masterManager;
            private readonly IMetrics _metrics;
            private readonly Action _executionFinished;
            private readonly ISchedulerTask _task;

            public ExecutionContext(ILogScope logScope, IMasterManager masterManager, IMetrics metrics, Action executionFinished, ISchedulerTask task, Guid executionId)
            {
                _log = logScope.SubScope(GetType());
                _masterManager = masterManager;
                _metrics = metrics;
                _executionFinished = executionFinished;
                _task = task;
                ExecutionId = executionId;
            }

            public Guid ExecutionId { get; }

            /// <summary>
            /// Completion is signalled first, so the manager's list and count are updated before
            /// the FinishedFail state is sent; the exception message becomes the failure text.
            /// </summary>
            public void OnTaskFailed(Exception exception)
            {
                OnExecutionFinished();
                Run(client => client.TaskStateChanged(_task.Id, ExecutionId, TaskExecutionStatus.FinishedFail, exception.Message),
                    "Posting failed execution to Master failed");
                _metrics.TaskFailedSlave();
            }

            /// <summary>
            /// Same order as OnTaskFailed, but it posts FinishedSuccess with an empty message.
            /// </summary>
            public void OnTaskSucceeded()
            {
                OnExecutionFinished();
                Run(client => client.TaskStateChanged(_task.Id, ExecutionId, TaskExecutionStatus.FinishedSuccess, String.Empty),
                    "Posting successful task execution to Master succeeded");
                _metrics.TaskCompletedSlave();
            }

            public void OnPostbackMessage(string message)
            {
                Run(client => client.TaskMessage(_task.Id, ExecutionId, message),
                    "Posting message to Master failed");
                _metrics.TaskMessagesSlave();
            }

            /// <summary>
            /// Non-terminal states are forwarded with the ids passed in rather than this context's
            /// own. The two finished states go through the handlers above, so completion is
            /// signalled and metrics are recorded. Any other status value throws.
            /// </summary>
            public void OnTaskStateChange(Guid taskId, Guid executionId, TaskExecutionStatus newState, string message)
            {
                switch (newState)
                {
                    case TaskExecutionStatus.Triggered:
                        Run(client => client.TaskStateChanged(taskId, executionId, newState, message),
                            "Posting execution state change to Master failed");
                        break;
                    case TaskExecutionStatus.Queued:
                        Run(client => client.TaskStateChanged(taskId, executionId, newState, message),
                            "Posting execution state change to Master failed");
                        break;
                    case TaskExecutionStatus.Started:
                        Run(client => client.TaskStateChanged(taskId, executionId, newState, message),
                            "Posting execution state change to Master failed");
                        break;
                    case TaskExecutionStatus.Aborted:
                        Run(client => client.TaskStateChanged(taskId, executionId, newState, message),
                            "Posting execution state change to Master failed");
                        break;
                    case TaskExecutionStatus.FinishedSuccess:
                        OnTaskSucceeded();
                        break;
                    case TaskExecutionStatus.FinishedFail:
                        OnTaskFailed(new TaskFailedException(message));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(newState), "Not allowed to try to change state to: " + newState);
                }
            }

            /// <summary>
            /// Unlike the other callbacks, this waits for the master's reply. Any exception,
            /// including the one raised when no master client is available, is logged as a warning
            /// and not thrown.
            /// </summary>
            public void OnScriptLogArchived(ArchivedScriptLog archivedScriptLog)
            {
                try
                {
                    _masterManager.Client.ScriptLogArchived(_task.Id, ExecutionId, archivedScriptLog).Wait();
                }
                catch (Exception exception)
                {
                    _log.System.Warn("Posting failed execution to Master failed", exception);
                }
            }

            private void OnExecutionFinished()
            {
                _executionFinished();
            }

            /// <summary>
            /// Queues the call on a short background task and returns at once. The client is read
            /// when that task runs. With no client the call is dropped with a warning, and a failed
            /// call is logged with failureMessage, so the caller never sees an exception.
            /// </summary>
            private void Run(Func<IMasterClient, Task> task, string failureMessage)
            {
                TaskUtil.RunShort(async () =>
                {
                    var client = _masterManager.Client;
                    if (client == null)
                    {
                        _log.System.Warn(FormatHelper.With("Could not find master to send message to. {0}", failureMessage));
                        return;
                    }

                    try
                    {
                        await task(client);
                    }
                    catch (Exception exception)
                    {
                        _log.System.Warn(failureMessage, exception);
                    }
                });
            }
        }

        /// <summary>
        /// A disabled task signals completion before throwing, so the manager removes it; the
        /// TaskDisabledException then returns to ExecutionManager.Start, which reports it.
        /// </summary>
        public void Start()
        {
            if (SchedulerTask.Enabled == false)
            {
                _log.System.Error("Task disabled, will not start.");
                OnExecutionFinished();
                throw new TaskDisabledException();
            }

            _log.System.Info("Starting task");
            // Execute runs off the caller's thread; its exceptions are logged here and
            // reported as task failures.
            TaskUtil.Run(() => SchedulerTask.Execute()).Catch((Exception ex) => { _log.System.Warn("Execute for task failed with exception as follows", ex); _context.OnTaskFailed(ex); }).FailOnFaulted();
        }

        /// <summary>
        /// Runs in the background, and a failure is only logged; nothing is sent to the master and
        /// no completion is signalled here.
        /// </summary>
        public void Abort()
        {
            TaskUtil.Run(() => SchedulerTask.Abort()).Catch((Exception ex) => { _log.System.Info("Abort for task failed"); }).FailOnFaulted();
        }
    }
}
