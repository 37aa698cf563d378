/*
 * Keeps an in-memory index of chain triggers keyed by id, loads it from the chain store on
 * activation, and sends task and rule events to every indexed trigger. Activate, which Refresh
 * simply reruns, clears the index and starts one AddTrigger load per composite event. It marks the
 * manager active only after all of those loads complete. Get and GetAll throw until then, and the
 * TriggerAdded, TriggerDeleted and TriggerChanged handlers return cancelled tasks. Each
 * ChainTrigger receives HandleTrigger and HandleRemove as callbacks, which connect a firing
 * trigger to the registered listeners and take a trigger out of the index. _statusLock guards the
 * index and the _active and _shutdown flags, while the listener list has its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using Garvovex.Sense.Common;
using TaskHelper = Scheduler.Master.Util.TaskHelper;

namespace Scheduler.Master.Chain
{
    using Task = System.Threading.Tasks.Task;
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class ChainManager : IChainManager
    {
        private readonly IClock _clock;
        private readonly ILogScope _log;
        /// <summary>
        /// Only Activate uses this store, to list the composite events; each trigger is built with
        /// _storeFactory rather than this instance.
        /// </summary>
        private readonly IChainStore _store;
        private readonly Func<ILogScope, Action<Exception>, CancellationToken, IChainStore> _storeFactory;
        private bool _active;
        /// <summary>
        /// This class only ever sets it to true, so after Shutdown, HandleTrigger stops forwarding
        /// to listeners for the rest of this instance's life.
        /// </summary>
        private bool _shutdown;
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Holds one trigger per composite event id; a second AddTrigger for the same id replaces
        /// the entry instead of failing.
        /// </summary>
        private readonly Dictionary<Guid, ChainTrigger> _chainIndex = new Dictionary<Guid, ChainTrigger>();
        private readonly List<Action<Guid, IUserInfo>> _listeners = new List<Action<Guid, IUserInfo>>();
        /// <summary>
        /// Guards _chainIndex, _active and _shutdown together, so a flag check and the index lookup
        /// that follows it see one consistent state.
        /// </summary>
        private readonly object _statusLock = new object();

        public ChainManager(IClock clock, ILogScope log, Func<ILogScope, Action<Exception>, CancellationToken, IChainStore> storeFactory)
        {
            _clock = clock;
            _log = log.SubScope(GetType());
            _storeFactory = storeFactory;
            _store = storeFactory(log, _ => { }, _tokenSource.Token);
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate and await triggers without
        /// holding it; unlike GetAll it does not check _active.
        /// </summary>
        private List<ChainTrigger> AllTriggers
        {
            get
            {
                lock (_statusLock)
                {
                    return _chainIndex.Values.ToList();
                }
            }
        }

        public void AddTriggerListener(Action<Guid, IUserInfo> listener)
        {
            lock (_listeners)
            {
                _listeners.Add(listener);
            }
        }

        public async Task Activate(CancellationToken? cancellation = null)
        {
            // Emptying the index first lets a refresh rebuild it from the store; _active keeps
            // whatever value it already had.
            lock (_statusLock)
            {
                _chainIndex.Clear();
            }

            var startTime = DateTime.Now;

            _log.System.Info("Fetching all composite events from the repository");     
            List<CompositeEvent> compositeEvents = await _store.LoadAllCompositeEvents();

            _log.System.Info(FormatHelper.With("Fetching all composite events from the repository took {0}",(DateTime.Now - startTime)));
            // Cancellation is checked after the slow load and again before each trigger starts, so
            // a request stops further AddTrigger calls while triggers already started keep
            // loading.
            TaskUtil.CancelIfRequested(cancellation, "Activation cancelled");

            List<Task> tasks = new List<Task>();

            foreach (var compositeEvent in compositeEvents)
            {
                if (cancellation?.IsCancellationRequested ?? false)
                {
                    _log.System.Info("Activation cancelled, will not load more events.");
                    break;
                }

                // Loads start without being awaited, so all triggers load concurrently and a
                // failure surfaces from Task.WhenAll below.
                tasks.Add(AddTrigger(compositeEvent.ID, cancellation));
            }

            try
            {
                await Task.WhenAll(tasks);
                // Cancellation is checked once more after the loads finish and before _active is
                // set.
                TaskUtil.CancelIfRequested(cancellation, "Activation cancelled");
                lock (_statusLock)
                {
                    _active = true;
                }
                _log.System.Info("Loading composite events from repository finished successfully");
            }
            catch (Exception)
            {
                // The exception is always rethrown; this branch only adds a log line when a
                // cancellation was requested, and _active is left unchanged.
                if (cancellation?.IsCancellationRequested ?? false)
                {
                    _log.System.Info("Loading composite events from repository cancelled");
                }
                throw;
            }
        }

        public Task Refresh(CancellationToken? cancellation = null)
        {
            return Activate(cancellation);
        }

        /// <summary>
        /// _active is cleared before the triggers shut down, so Get, GetAll and the trigger-change
        /// handlers stop serving; the returned task completes when every Shutdown(true) does.
        /// </summary>
        public Task Deactivate()
        {
            lock (_statusLock)
            {
                _active = false;
                return Task.WhenAll(AllTriggers.Select(t => t.Shutdown(true)));
            }
        }

        /// <summary>
        /// Leaves _active as it is but sets _shutdown, which stops HandleTrigger from calling
        /// listeners; triggers receive Shutdown(false) here, not true.
        /// </summary>
        public Task Shutdown()
        {
            lock (_statusLock)
            {
                _shutdown = true;
                return Task.WhenAll(AllTriggers.Select(t => t.Shutdown(false)));
            }
        }

        /// <summary>
        /// Returns null for an unknown id while active, and throws InvalidOperationException
        /// whenever the manager is inactive.
        /// </summary>
        public ChainTrigger Get(Guid triggerId)
        {
            ChainTrigger trigger;

            lock (_statusLock)
            {
                if (!_active)
                {
                    throw new InvalidOperationException("Scheduler is not an active master");
                }
                _chainIndex.TryGetValue(triggerId, out trigger);
            }

            return trigger;
        }

        public List<ChainTrigger> GetAll()
        {
            lock (_statusLock)
            {
                if (!_active)
                {
                    throw new InvalidOperationException("Scheduler is not an active master");
                }
                return _chainIndex.Values.ToList();
            }
        }

        /// <summary>
        /// Outside activation the returned task is cancelled rather than faulted; an id already
        /// indexed is logged and answered with a completed task, so a repeated add notification
        /// creates no second trigger.
        /// </summary>
        public Task TriggerAdded(Guid triggerId)
        {
            lock (_statusLock)
            {
                if (!_active) return TaskHelper.Cancelled();

                if (_chainIndex.ContainsKey(triggerId))
                {
                    _log.System.Info("Received add of known trigger(id) {0}", triggerId);
                    return Task.FromResult<object>(null);
                }
                return AddTrigger(triggerId, null);
            }
        }

        public Task TriggerDeleted(Guid triggerId)
        {
            ChainTrigger trigger;
            lock (_statusLock)
            {
                if (!_active) return TaskHelper.Cancelled();

                if (!_chainIndex.TryGetValue(triggerId, out trigger))
                {
                    _log.System.Info("Received delete of unknown trigger(id) {0}", triggerId);
                    return Task.FromResult<object>(null);
                }
            }
            // Delete runs after the lock is released; this method never removes the entry, and the
            // index loses it only when HandleRemove is called.
            return trigger.Delete();
        }

        public Task TriggerChanged(Guid triggerId)
        {
            ChainTrigger trigger;

            lock (_statusLock)
            {
                if (!_active) return TaskHelper.Cancelled();

                if (!_chainIndex.TryGetValue(triggerId, out trigger))
                {
                    _log.System.Info("Received change of unknown trigger(id) {0}", triggerId);
                    return Task.FromResult<object>(null);
                }
            }

            return trigger?.InfoChanged();
        }

        /// <summary>
        /// Rule and task events go to a snapshot of every indexed trigger without checking _active,
        /// and the returned task completes when all triggers' tasks have.
        /// </summary>
        public Task TriggerRuleChange(Guid ruleId)
        {
            return Task.WhenAll(AllTriggers.Select(trigger => trigger.RuleChanged(ruleId)).ToList());
        }

        public Task TaskTriggered(Guid taskId, IUserInfo user)
        {
            _log.System.Debug("Received triggered for task(id) {0}", taskId);
            // _clock.Now is read inside the Select, so each trigger gets its own reading as ToList
            // enumerates; with three triggers the clock is read three times.
            return Task.WhenAll(AllTriggers.Select(trigger => trigger.TaskTriggered(taskId, user, _clock.Now)).ToList());
        }

        public Task TaskSucceeded(Guid taskId, IUserInfo user)
        {
            _log.System.Debug("Received success for task(id) {0}", taskId);
            return Task.WhenAll(AllTriggers.Select(trigger => trigger.TaskSucceeded(taskId, user, _clock.Now)).ToList());
        }

        public Task TaskFailed(Guid taskId, IUserInfo user)
        {
            _log.System.Debug("Received failure for task(id) {0}", taskId);
            return Task.WhenAll(AllTriggers.Select(trigger => trigger.TaskFailed(taskId, user, _clock.Now)).ToList());
        }

        /// <summary>
        /// The trigger is indexed before its load starts, and Load is invoked while _statusLock is
        /// held, so the synchronous part of the load runs under the lock.
        /// </summary>
        private Task AddTrigger(Guid triggerId, CancellationToken? cancellation)
        {
            lock (_statusLock)
            {
                var trigger = new ChainTrigger(_clock, _log, _storeFactory, triggerId, HandleTrigger, HandleRemove);
                _chainIndex[triggerId] = trigger;
                return trigger.Load(cancellation);
            }
        }

        /// <summary>
        /// Removal is ignored while inactive; such an entry stays until the Clear at the start of
        /// the next Activate.
        /// </summary>
        private void HandleRemove(ChainTrigger trigger)
        {
            lock (_statusLock)
            {
                if (!_active)
                    return;

                _chainIndex.Remove(trigger.Id);
            }
        }

        /// <summary>
        /// Returns false without calling listeners when inactive or shut down; otherwise it calls
        /// every listener and returns true even if some threw.
        /// </summary>
        private bool HandleTrigger(Guid taskId, IUserInfo user)
        {
            List<Action<Guid, IUserInfo>> listeners;

            lock (_statusLock)
            {
                if (!_active || _shutdown)
                    return false;
            }

            lock (_listeners)
            {
                // The copy lets listeners run without the lock held; a listener added during
                // dispatch is first called on the next trigger.
                listeners = _listeners.ToList();
            }

            foreach (var listener in listeners)
            {
                try
                {
                    listener(taskId, user);
                }
                catch (Exception exception)
                {
                    // A failing listener is logged and skipped, so the remaining listeners are
                    // still called.
                    _log.System.Error("Exception in trigger listener", exception);
                }
            }

            return true;
        }

    }
}
