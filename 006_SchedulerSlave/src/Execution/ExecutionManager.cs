/*
 * Tracks the executors running on this slave and keeps the master informed of them. Start resolves
 * a task through the task factory and wraps it in an executor built by the injected factory. It
 * then records the executor in the shared _executors list and pushes the new count to the master
 * manager. The executor's ExecutionFinished event later calls Finished, which removes the entry
 * and pushes the count again. Stop and the query methods read the same list under a lock on the
 * list itself. Start failures are never thrown to the caller; they are sent to the master as task
 * failures on a background task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Communication.Wrapper.Master;
using Scheduler.Domain.Model;
using Scheduler.Monitoring;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using Scheduler.Slave.Master;
using Scheduler.Slave.Tasks;

namespace Scheduler.Slave.Execution
{
    internal class ExecutionManager : IExecutionManager
    {
        /// <summary>
        /// Called once per Start with the new session and the resolved task to produce that
        /// execution's executor.
        /// </summary>
        private readonly Func<IExecutionSession, ISchedulerTask, IExecutor> _executorFactory;
        private readonly IMasterManager _masterManager;
        private readonly IMetrics _metrics;
        private readonly ITaskFactory _taskFactory;
        private readonly ILogScope _log;
        /// <summary>
        /// Executors currently running, in start order. The list object is also the lock that every
        /// method takes before reading or changing it.
        /// </summary>
        private readonly List<IExecutor> _executors;

        public ExecutionManager(
        Func<IExecutionSession, ISchedulerTask, IExecutor> executorFactory,
        IMasterManager masterManager,
        IMetrics metrics,
        ITaskFactory taskFactory,
        ILogScope logScope)
        {
            _executorFactory = executorFactory;
            _masterManager = masterManager;
            _metrics = metrics;
            _taskFactory = taskFactory;

            _log = logScope.SubScope(GetType());
            _executors = new List<IExecutor>();
        }

        public void Start(Guid taskId, Guid executionId, IUserInfo user)
        {
            _log.System.Debug("Entered Task Start (slave)");
            try
            {
                // The session carries the execution id and user, and it is passed as the
                // session-info supplier for the task's log scope and later to the executor
                // factory.
                ExecutionSession executionSession = new ExecutionSession(executionId, user);

                ISchedulerTask task = _taskFactory.Create(taskId, user, _log.SubScope(GetType(), sessionInfoSupplier: executionSession));
                // A null from the factory means the task could not be found; the exception is
                // caught below and reported to the master instead of reaching the caller.
                if (task == null)
                {
                    _log.System.Info(FormatHelper.With("Task {0} not found, can not be started", taskId));
                    throw new TaskNotFoundException(FormatHelper.With("Task {0} not found", taskId));
                }

                IExecutor executor = _executorFactory.Invoke(executionSession, task);
                // The executor is listed and the count pushed before Start runs, so a finish
                // raised synchronously inside Start finds the entry to remove.
                lock (_executors)
                {
                    _executors.Add(executor);
                    _masterManager.SetExecutionCount(_executors.Count);
                }
                // Subscribing before Start matters: a disabled task raises ExecutionFinished
                // inside Start and then throws, so Finished has already removed the entry when the
                // TaskDisabledException reaches the catch below.
                executor.ExecutionFinished += Finished;
                executor.Start();
                // Counted only when Start returned normally; Execute itself runs in the
                // background, so a later failure does not undo this count.
                _metrics.TaskStartedSlave();
            }
            catch (TaskNotFoundException notFound)
            {
                // Not-found and disabled starts are already logged where they arise, so they go
                // straight to the master; only the general case logs here first.
                Failed(taskId, executionId, notFound);
            }
            catch (TaskDisabledException disabled)
            {
                Failed(taskId, executionId, disabled);
            }
            catch (Exception exception)
            {
                _log.System.Info(FormatHelper.With("Start of task {0} failed", taskId), exception);
                Failed(taskId, executionId, exception);
            }
        }

        /// <summary>
        /// Matching uses the execution id only. A copy is taken under the lock and Abort is called
        /// outside it, so Finished can take the lock while aborts are being requested.
        /// </summary>
        public void Stop(Guid taskId, Guid executionId, IUserInfo userInfo)
        {
            _log.System.Debug("Slave attempting to stop task");
            List<IExecutor> executors;
            lock (_executors)
            {
                executors = _executors.FindAll(t => t.ExecutionId == executionId);
            }
            // With no match, the master is still sent an Aborted state for the requested ids; if
            // there is no master client, only a warning is logged.
            if (executors.Count == 0)
            {
                _log.System.Info("Could not find executor for TaskId {0} and session-id {1}", taskId, executionId);
                IMasterClient masterClient = _masterManager.Client;
                if (masterClient != null)
                {
                    masterClient.TaskStateChanged(taskId, executionId, TaskExecutionStatus.Aborted, "Could not find session for stop request").Separate();
                }
                else
                {
                    _log.System.Warn("Could not find master to notify about failure to abort TaskId {0} and session-id {1}", taskId, executionId);
                }
            }
            else
            {
                executors.ForEach(t => t.Abort());
            }
        }

        /// <summary>
        /// Handler for ExecutionFinished. It detaches itself from the first matching executor,
        /// removes every entry with that execution id and pushes the new count; a repeat call for
        /// the same id finds nothing and only re-sends the count.
        /// </summary>
        private void Finished(Guid executionId, Guid taskId)
        {
            lock (_executors)
            {
                IExecutor executor = _executors.Find(t => t.ExecutionId == executionId);
                if (executor != null)
                {
                    executor.ExecutionFinished -= Finished;
                }

                _executors.RemoveAll(t => t.ExecutionId == executionId);
                _masterManager.SetExecutionCount(_executors.Count);
            }
        }

        /// <summary>
        /// Reports a start failure on a background task so Start returns without waiting on the
        /// master; the client is read when that task runs and may be null.
        /// </summary>
        private void Failed(Guid taskId, Guid executionId, Exception exception)
        {
            TaskUtil.Run(() =>
           {
               IMasterClient masterClient = _masterManager.Client;
               if (masterClient != null)
               {
                   masterClient.TaskFailed(taskId, executionId, exception);
               }
               else
               {
                   _log.System.Warn("Could not find master to notify about failure of TaskId {0} and session-id {1}", taskId, executionId);
               }
           }).FailOnFaulted();
        }

        /// <summary>
        /// Matches on the task id rather than the execution id, so any running execution of the
        /// task makes this true.
        /// </summary>
        public bool IsExecutingTask(Guid taskId)
        {
            lock (_executors)
            {
                return _executors.Count > 0 && _executors.Exists(e => e.SchedulerTask.Id == taskId);
            }
        }

        public IEnumerable<Guid> ExecutingTasks()
        {
            lock (_executors)
            {
                // The query is copied inside the lock, so enumerating it does not race with Start
                // and Finished.
                return _executors.Select(t => t.SchedulerTask.Id).ToList();
            }
        }

        public IEnumerable<Guid> ActiveExecutions()
        {
            lock (_executors)
            {
                // Copied to a list inside the lock, for the same reason as ExecutingTasks.
                return _executors.Select(t => t.ExecutionId).ToList();
            }
        }

        public bool IsExecutionActive(Guid executionId)
        {
            lock (_executors)
            {
                return _executors.Exists(e => e.ExecutionId == executionId);
            }
        }

        /// <summary>
        /// Returns the user that started the execution, or a new empty UserInfo when no executor
        /// has that id; silent only suppresses the warning.
        /// </summary>
        private IUserInfo GetUserFromExecutor(Guid executionId, bool silent = false)
        {
            if (TryGetExecutor(executionId, out var executor) == false)
            {
                if (silent == false)
                {
                    _log.System.Warn("No executor found for ExecutionId " + executionId + " Not possible to return user");
                }
                return new UserInfo();
            }
            return executor.User;
        }

        /// <summary>
        /// Looks up the executor under the lock; any exception during the lookup is treated as not
        /// found, so callers get false and a null executor.
        /// </summary>
        private bool TryGetExecutor(Guid executionId, out IExecutor executor)
        {
            try
            {
                lock (_executors)
                {
                    executor = _executors.Find(e => e.ExecutionId == executionId);
                }
            }
            catch (Exception)
            {
                executor = null;
            }

            return executor != null;
        }
    }
}
