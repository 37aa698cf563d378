/*
 * Keeps an in-memory index of MasterTask objects keyed by task id. The index is filled from the
 * task store when the node activates and cleared when it deactivates. Activation reads all
 * execution sessions, keeping one per task, and asks every executor for its active execution ids;
 * it then loads each stored task with its matching session and executor. Refresh later reconciles
 * the index with the store. _statusLock guards _active and the index, and the listener list has
 * its own lock. MasterTask calls back into HandleRemove and HandleSessionProgress to drop itself
 * from the index and to report session outcomes.
 */
#define CODE_ANALYSIS
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;
using Scheduler.Domain.Model;
using Scheduler.Master.Executor;
using Scheduler.Master.Info;
using Scheduler.Monitoring;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Task
{
    /// <summary>
    /// Carries the standard exception constructors, including the protected one that runtime
    /// serialization of a [Serializable] exception needs.
    /// </summary>
    [Serializable]
    public class MaxRetriesReachedException : Exception
    {
        public MaxRetriesReachedException() : base() {}
        
        public MaxRetriesReachedException(string message) : base(message) {}
        
        public MaxRetriesReachedException(string message, Exception innerException) : base(message, innerException) {}
        
        protected MaxRetriesReachedException(
            System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
    }

    [Serializable]
    public class TaskDisabledException : Exception
    {
        public TaskDisabledException() : base() {}
            
        public TaskDisabledException(string message) : base(message) {}
            
        public TaskDisabledException(string message, Exception innerException) : base(message, innerException) {}
            
        protected TaskDisabledException(
            System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
    }
    
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class TaskManager : ITaskManager
    {
        private readonly Monitoring.Util.IClock _clock;
        private readonly ILogScope _log;
        private readonly IMetrics _metrics;
        private readonly ITaskStore _taskStore;
        private readonly Func<ILogScope, Action<Exception>, CancellationToken, ITaskStore> _storeFactory;
        private readonly ITaskSessionProgressTranslator _taskSessionProgressTranslator;
        private readonly IExecutionManager _executionManager;

        private bool _active;
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Read and written only under _statusLock.
        /// </summary>
        private readonly Dictionary<Guid, MasterTask> _taskIndex = new Dictionary<Guid, MasterTask>();
        /// <summary>
        /// Guarded by locking the list itself, not _statusLock, so registering a listener never
        /// waits on index work.
        /// </summary>
        private readonly List<Action<MasterTask, Guid, TaskSessionProgress, IUserInfo>> _listeners = new List<Action<MasterTask, Guid, TaskSessionProgress, IUserInfo>>();
        private readonly object _statusLock = new object();
        
        public TaskManager(
            Monitoring.Util.IClock clock, 
            ILogScope log,
            IMetrics metrics, 
            IExecutionManager executionManager,
            Func<ILogScope, Action<Exception>, CancellationToken, ITaskStore> storeFactory,
            TaskSessionProgressTranslatorFactory taskSessionProgressTranslatorFactory)
        {
            _clock = clock;
            _log = log.SubScope(GetType());
            _metrics = metrics.With(_log);
            _storeFactory = storeFactory;
            _taskSessionProgressTranslator = taskSessionProgressTranslatorFactory.Create();
            
            // The store gets a no-op error callback. Each MasterTask receives the factory to build
            // its own store.
            _taskStore = _storeFactory(log, _ => {}, _tokenSource.Token);
            
            _executionManager = executionManager;
        }

        public System.Threading.Tasks.Task Activate(CancellationToken? cancellationToken = null)
        {
            _log.System.Info("Activating");
            lock (_statusLock)
            {
                _active = true;
                // The index is cleared before loading, so no task object from an earlier
                // activation is reused.
                _taskIndex.Clear();
            }
            return Load(cancellationToken);
        }

        /// <summary>
        /// Unlike Load, Refresh does not check _active and passes no session or executor to the
        /// tasks it creates. Tasks that are already indexed are left untouched.
        /// </summary>
        public async System.Threading.Tasks.Task Refresh(CancellationToken? cancellation = null)
        {
            DateTime fetchTime = DateTime.Now;
            _log.System.Info("Fetching all tasks from the repository");
            var result = new List<System.Threading.Tasks.Task>();
            List<Domain.Model.Task> taskInfos = await _taskStore.LoadAllTasks();
            _log.System.Info(FormatHelper.With("Fetching all tasks from the repository took {0}", DateTime.Now-fetchTime));
            // ToDictionary throws if the store returns a duplicate ID, which fails the refresh
            // before the index is touched.
            var taskInfoIndex = taskInfos.ToDictionary(x => x.ID);
            lock (_statusLock)
            {
                // Indexed tasks missing from the store are deleted as SchedulerUser. These
                // deletions are awaited together with the new loads.
                result.AddRange(_taskIndex.Values
                    .Where(x => !taskInfoIndex.ContainsKey(x.Id))
                    .Select(task => task.Delete(UserInfo.SchedulerUser)));
            }
            foreach (Domain.Model.Task taskInfo in taskInfoIndex.Values)
            {
                // Cancellation stops new tasks from being created, but loads already started are
                // still awaited.
                if (cancellation?.IsCancellationRequested == true)
                {
                    _log.System.Info("Activation cancelled, will not refresh more tasks.");
                    break;
                }
                lock (_statusLock)
                {
                    // Tasks added since the store was read, for example through TaskAdded, keep
                    // their existing instance.
                    if (_taskIndex.ContainsKey(taskInfo.ID))
                    {
                        continue;
                    }
                    var task = new MasterTask(_clock, _log, _metrics, _executionManager, _storeFactory, HandleRemove, HandleSessionProgress, taskInfo.ID, _taskSessionProgressTranslator);
                    _taskIndex[taskInfo.ID] = task;
                    result.Add(task.LoadExisting(taskInfo, null, null, cancellation));
                }
            }
            try
            {
                await System.Threading.Tasks.Task.WhenAll(result);
                _log.System.Info("Refreshing tasks from repository finished successfully");
            }
            catch (Exception)
            {
                if (cancellation?.IsCancellationRequested == true)
                {
                    _log.System.Info("Refreshing tasks from repository cancelled");
                }
                throw;
            }
        }

        public System.Threading.Tasks.Task Deactivate()
        {
            _log.System.Info("Deactivating");
            lock (_statusLock)
            {
                _active = false;
                try
                {
                    // Task.WhenAll enumerates the Select at once, so every Deactivate has started
                    // before the finally clears the index. With _active false, later HandleRemove
                    // calls leave the index alone.
                    return System.Threading.Tasks.Task.WhenAll(_taskIndex.Values.Select(t => t.Deactivate()));
                }
                finally
                {
                    _taskIndex.Clear();
                }
            }
        }
        
        public System.Threading.Tasks.Task Shutdown()
        {
            _log.System.Info("Shutting down");
            lock (_statusLock)
            {
                // Unlike Deactivate, this leaves _active and the index as they are.
                return System.Threading.Tasks.Task.WhenAll(_taskIndex.Values.Select(t => t.Shutdown()));
            }
        }

        public void AddSessionListener(Action<MasterTask, Guid, TaskSessionProgress, IUserInfo> listener)
        {
            lock (_listeners)
            {
                _listeners.Add(listener);
            }
        }

        private void HandleSessionProgress(MasterTask task, Guid sessionId, TaskSessionProgress status, IUserInfo user)
        {
            // Every status other than Success counts as a failure in the metrics.
            if (status == TaskSessionProgress.Success)
            {
                _metrics.TaskCompletedMaster();
            }
            else
            {
                _metrics.TaskFailedMaster();
            }
            List<Action<MasterTask, Guid, TaskSessionProgress, IUserInfo>> listeners;
            lock (_listeners)
            {
                // The list is copied under the lock and the listeners are called outside it. The
                // lock is therefore not held while listener code runs, and an addition made during
                // dispatch does not disturb the loop.
                listeners = new List<Action<MasterTask, Guid, TaskSessionProgress, IUserInfo>>(_listeners);
            }
            foreach (var listener in listeners)
            {
                // A throwing listener is logged and the remaining listeners still run.
                try
                {
                    listener(task, sessionId, status, user);
                }
                catch (Exception ex)
                {
                    _log.System.Error("Exception in task listener", ex);
                }
            }
        }
        
        public System.Threading.Tasks.Task TaskAdded(Guid taskId)
        {
            lock (_statusLock)
            {
                // Throws InvalidOperationException when the node is not active.
                CheckActive();
                MasterTask existingTask;
                if (_taskIndex.TryGetValue(taskId, out existingTask))
                {
                    // A repeated add only logs. A task that came from loading is marked as added
                    // and not reloaded, which protects it from removal in HandleRemove unless
                    // removeAdded is set.
                    if (existingTask.WasAdded)
                    {
                        _log.System.Info("Received add for task(name/id) '{0}'/{1}, which already exists",
                            existingTask.Name, existingTask.Id);
                    }
                    else
                    {
                        existingTask.WasAdded = true;
                    }
                    // The caller gets an already completed task because no load is needed.
                    return System.Threading.Tasks.Task.FromResult((object) null);
                }
                
                var newTask = new MasterTask(_clock, _log, _metrics, _executionManager, _storeFactory, HandleRemove, HandleSessionProgress, taskId, _taskSessionProgressTranslator) {WasAdded = true};
                
                // The task is indexed before LoadNew finishes, so Get can return it while it is
                // still loading.
                _taskIndex[taskId] = newTask;
                
                return newTask.LoadNew();
            }
        }

        /// <summary>
        /// Returns null for an unknown id, and throws InvalidOperationException when the node is
        /// not active.
        /// </summary>
        public ITask Get(Guid taskId)
        {
            MasterTask task;
            lock (_statusLock)
            {
                // CheckActive takes _statusLock again on the same thread, which Monitor allows.
                CheckActive();
                _taskIndex.TryGetValue(taskId, out task);
            }
            return task;
        }

        public List<ITask> GetAll()
        {
            lock (_statusLock)
            {
                CheckActive();
                return _taskIndex.Values.ToList<ITask>();
            }
        }

        public ITask GetPossiblyNew(Guid taskId)
        {
            MasterTask task;
            Task<bool> waitForNew = null;
            lock (_statusLock)
            {
                CheckActive();
                _taskIndex.TryGetValue(taskId, out task);
                if (task == null)
                {
                    // An unknown id gets a new task that is indexed under the lock. Its load is
                    // then waited on outside the lock, so other callers are not blocked.
                    task = new MasterTask(_clock, _log, _metrics, _executionManager, _storeFactory, HandleRemove, HandleSessionProgress, taskId, _taskSessionProgressTranslator);
                    _taskIndex[taskId] = task;
                    waitForNew = task.LoadNew();
                }
            }
            if (waitForNew != null)
            {
                // Blocks the calling thread. A failed load is rethrown wrapped in an
                // AggregateException.
                waitForNew.Wait();
                if (!waitForNew.Result)
                {
                    // A load that reports false yields null for the caller.
                    return null;
                }
            }
            return task;
        }

        private async System.Threading.Tasks.Task Load(CancellationToken? cancellation)
        {
            // Sessions and executors are fetched one after the other before any task is read from
            // the store.
            var sessionIndex = await LoadExecutionSessions();
            var executorBySessionIndex = await FetchActiveExecutors();
            var result = new List<System.Threading.Tasks.Task>();
            DateTime startTime = DateTime.Now;
            _log.System.Info("Fetching all tasks from the repository");
            List<Domain.Model.Task> taskInfos = await _taskStore.LoadAllTasks();
            _log.System.Info(FormatHelper.With("Fetching all tasks from the repository took {0}", DateTime.Now-startTime));
            TaskUtil.CancelIfRequested(cancellation, "Activation cancelled");
            foreach (var taskInfo in taskInfos)
            {
                // Tasks created before cancellation stay indexed and are still awaited below.
                if (cancellation?.IsCancellationRequested == true)
                {
                    _log.System.Info("Activation cancelled, will not load more tasks.");
                    break;
                }
                IExecutor executor = null;
                ExecutionSession session;
                // With no session for the task, both session and executor stay null. The executor
                // is found by session ID among the executions reported as active, so it is null
                // when no executor reports that session.
                if (sessionIndex.TryGetValue(taskInfo.ID, out session))
                {
                    executorBySessionIndex.TryGetValue(session.ID, out executor);
                }
                
                // Loading starts before the task is indexed, and indexing takes the lock once per
                // task.
                var task = new MasterTask(_clock, _log, _metrics, _executionManager, _storeFactory, HandleRemove, HandleSessionProgress, taskInfo.ID, _taskSessionProgressTranslator);
                result.Add(task.LoadExisting(taskInfo, session, executor, cancellation));
                lock (_statusLock)
                {
                    _taskIndex[taskInfo.ID] = task;
                }
            }

            try
            {
                await System.Threading.Tasks.Task.WhenAll(result);
                TaskUtil.CancelIfRequested(cancellation, "Activation cancelled");
                _log.System.Info("Loading tasks from repository finished successfully");
            }
            catch (Exception)
            {
                // A cancelled load clears the whole index, even tasks that loaded fine. Any other
                // failure keeps the index, and both cases rethrow.
                if (cancellation?.IsCancellationRequested == true)
                {
                    _log.System.Info("Loading tasks from repository cancelled");
                    lock (_statusLock)
                    {
                        _taskIndex.Clear();
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Keeps one session per task, the one with the latest CreatedDate, and deletes each other
        /// one from the store. Example: A (10:00) is read, then B (11:00) for the same task; B
        /// replaces A and A is deleted. If B is read first, A is the one deleted. With equal dates,
        /// the session read later is deleted, because the comparison is strict.
        /// </summary>
        private async Task<Dictionary<Guid, ExecutionSession>> LoadExecutionSessions()
        {
            var result = new Dictionary<Guid, ExecutionSession>();
            foreach (var session in await _taskStore.LoadAllExecutionSessions())
            {
                Guid taskId = TaskInfo.SessionTaskId(session);
                if (result.ContainsKey(taskId))
                {
                    var oldestSession = session;
                    if (oldestSession.CreatedDate > result[taskId].CreatedDate)
                    {
                        oldestSession = result[taskId];
                        result[taskId] = session;
                    }
                    try
                    {
                        _log.System.Info(
                            FormatHelper.With("Found duplicate session {0}, deleting", oldestSession.ID));
                        await _taskStore.DeleteExecutionSession(oldestSession);
                    }
                    catch (Exception)
                    {
                        // A failed delete is only logged, and that session stays out of the
                        // returned index.
                        _log.System.Warn(FormatHelper.With("Failed to delete duplicate session {0}", oldestSession.ID));
                    }
                    continue;
                }

                result[taskId] = session;
            }
            return result;
        }

        private async Task<Dictionary<Guid, IExecutor>> FetchActiveExecutors()
        {
            var result = new Dictionary<Guid, IExecutor>();
            // All executors are queried concurrently. Each active execution id maps to the
            // executor that reports it, and if two executors report the same id, the one finishing
            // last wins.
            await System.Threading.Tasks.Task.WhenAll(_executionManager.GetAllExecutors().Select(async executor =>
            {
                try
                {
                    List<Guid> activeExecutionIds = null;
                    // Null executors and null id lists contribute nothing.
                    if (executor != null)
                    {
                        activeExecutionIds = await executor.FetchActiveExecutionIds();
                    }

                    if (activeExecutionIds != null)
                    {
                        foreach (Guid id in activeExecutionIds)
                        {
                            // The lambdas can resume on different threads, so writes to the shared
                            // dictionary are serialized.
                            lock (result)
                            {
                                result[id] = executor;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing executor is logged and skipped, so activation goes on without its
                    // executions.
                    _log.System.Error(FormatHelper.With("Failed to load active executions from execution node {0}", executor?.Name), ex);
                }
            }));
            return result;
        }

        /// <summary>
        /// Returns true when the caller may treat the task as removed. When inactive it returns
        /// true without touching the index, which Deactivate has already cleared. It returns false
        /// for an id that is not indexed, and for an added task when removeAdded is false.
        /// </summary>
        private bool HandleRemove(MasterTask task, bool removeAdded)
        {
            lock (_statusLock)
            {
                if (!_active) {
                    return true;
                }
                // The parameter is replaced by the indexed instance with the same id, so WasAdded
                // is read from the indexed task.
                if (_taskIndex.TryGetValue(task.Id, out task))
                {
                    if (removeAdded || !task.WasAdded) 
                    {
                        _taskIndex.Remove(task.Id);
                        return true;
                    }
                }
            }
            return false;
        }

        private void CheckActive()
        {
            lock (_statusLock)
            {
                // Callers that already hold _statusLock re-enter it here.
                if (!_active)
                {
                    throw new InvalidOperationException("Scheduler is not an active master");
                }
            }
        }
    }
}
