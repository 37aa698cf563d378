/*
 * Runs one composite event ("chain"). It loads the chain's definition and rules, receives task
 * triggered, succeeded and failed notifications, and updates the matching rules. When every rule
 * is satisfied inside the time limit, it calls the trigger action for the chain's own task, then
 * resets the rules and counts the firing. Public methods only queue labelled events on a single
 * EntityEventProcessor. LoadChangedInfo is given to that processor, and the store is built with
 * the processor's failure handler and cancellation token. Locks guard the name, the pending-change
 * flags and the dependency set, because callers read or set them outside the queued work.
 */
using JetBrains.Annotations;
using Garvovex.Sense.ExtendedFramework.Extensions;
using System;
using Garvovex.Sense.ExtendedFramework;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Monitoring.Logging;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Domain.Model;
using Scheduler.Master.Util;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Chain
{
    using Task = System.Threading.Tasks.Task;
    public class ChainTrigger
    {
        private readonly IClock _clock;
        private readonly ILogScope _log;
        private readonly IChainStore _store;
        /// <summary>
        /// Called with the chain's task ID and the user. A true result counts as a firing and
        /// allows the reset and the counter update.
        /// </summary>
        private readonly Func<Guid, IUserInfo, bool> _triggerAction;
        private readonly Action<ChainTrigger> _removeAction;
        private readonly Guid _id;
        private readonly EntityEventProcessor _eventProcessor;
        /// <summary>
        /// Maps rule ID to ChainRule and is rebuilt on every full load. It holds only rules that
        /// have both a task and an operational record.
        /// </summary>
        private readonly Dictionary<Guid, ChainRule> _ruleIndex = new Dictionary<Guid, ChainRule>();
        /// <summary>
        /// Task IDs of every rule that has a task, including rules left out of the index. An empty
        /// set filters nothing.
        /// </summary>
        private readonly HashSet<Guid> _dependencies = new HashSet<Guid>();

        private readonly object _nameLock = new object();
        private readonly object _ruleUpdateLock = new object();

        private CompositeEvent _info;
        private string _name;
        private TimeSpan _timeLimit;
        /// <summary>
        /// Pending change markers set by InfoChanged and RuleChanged, then read and cleared
        /// together in LoadChangedInfo.
        /// </summary>
        private bool _allRulesUpdated;
        private Guid _updatedRule;

        public ChainTrigger([NotNull] IClock clock, [NotNull] ILogScope logScope, [NotNull] Func<ILogScope, Action<Exception>, CancellationToken, IChainStore> chainStoreFactory,
            Guid id, [NotNull] Func<Guid, IUserInfo, bool> triggerAction, [NotNull] Action<ChainTrigger> removeAction, TimeSpan? resetRetryInterval = null)
        {
            _clock = clock;
            // The scope text is built lazily, so it shows the name once loaded and "<unknown>"
            // before that.
            _log = logScope.SubScope(GetType(), () =>  "Trigger(name/id) '{0}'/{1}".With(Name, _id));
            // The processor must exist before the store, because the store factory receives its
            // HandleFailure and CancellationToken.
            _eventProcessor = new EntityEventProcessor(_clock, _log.SubScope(GetType(), () => "For chain {0}".With(Id)), LoadChangedInfo, _ => Task.FromResult<object>(null), resetRetryInterval);
            _store = chainStoreFactory(_log, _eventProcessor.HandleFailure, _eventProcessor.CancellationToken);
            _triggerAction = triggerAction;
            _removeAction = removeAction;
            _id = id;
        }

        public Guid Id { get => _id; }
        public string Name
        {
            get
            {
                lock (_nameLock)
                {
                    return _name ?? "<unknown>";
                }
            }
        }

        private Guid TaskId
        {
            get
            {
                // Uses the first non-null of reload, external program or user sync task. It is
                // Guid.Empty when nothing is loaded or no task is set.
                return (_info?.ReloadTask ?? _info?.ExternalProgramTask as ITask ?? _info?.UserSyncTask)?.ID ?? Guid.Empty;
            }
        }

        public Task Load(CancellationToken? cancellation = null)
        {
            return DeactivateIfCancelled(AddEvent<object>("Load", checkUpdated: true), cancellation);
        }

        private async Task<T> DeactivateIfCancelled<T>(Task<T> task, CancellationToken? cancellation)
        {
            // The registration lasts only while the load runs. Cancellation during the load starts
            // a quick shutdown in the background and ignores its exceptions. A null token
            // registers nothing.
            using (cancellation?.Register(ShutDownOnCancellation))
            {
                return await task;
            }

            void ShutDownOnCancellation()
            {
                _log.System.Info("Deactiving on cancellation");
                TaskUtil.Separate(TaskUtil.RunShort(async () => await Shutdown(true).IgnoreException()));
            }

        }

        public Task InfoChanged()
        {
            lock (_ruleUpdateLock)
            {
                // Forces a full reload on the next check, which overrides any single pending rule
                // ID.
                _allRulesUpdated = true;
            }
            return AddEvent<object>("Info Changed", checkUpdated: true);
        }

        public Task RuleChanged(Guid ruleId)
        {
            lock (_ruleUpdateLock)
            {
                // Only the latest ID is kept, so a second call before processing replaces the
                // first.
                _updatedRule = ruleId;
            }
            return AddEvent<object>("Rule Changed", checkUpdated: true);
        }

        public Task Delete()
        {
            return _eventProcessor.Delete(retry =>
            {
                _log.System.Info("Handling deletion");
                _removeAction(this);
                return Task.FromResult<object>(null);
            });
        }

        public Task Shutdown(bool quick)
        {
            return _eventProcessor.Shutdown(quick, () => { });
        }


        public Task TaskTriggered(Guid taskId, IUserInfo user, DateTime eventTime)
        {
            // Checked before queueing, so unrelated tasks cost no queued event. Until dependencies
            // are loaded, every task passes.
            if (IsIndependentOf(taskId))
            {
                _log.System.TraceDebug(TraceLogFacility.ChainTriggers, "Triggered task {0} not among dependencies, skipping".With(taskId));
                return Task.FromResult<object>(null);
            }
            return AddEvent<object>("Task Triggered", async retry =>
            {
                // A new run of the task sets matching rules back to Undefined at the event time,
                // so only a later outcome can satisfy them.
                await StateChanged(taskId, RuleStateEnum.Undefined, eventTime);
                return null;
            }, user: user, eventTime: eventTime);
        }

        public Task TaskSucceeded(Guid taskId, IUserInfo user, DateTime eventTime)
        {
            if (IsIndependentOf(taskId))
            {
                _log.System.TraceDebug(TraceLogFacility.ChainTriggers, "Succeeded task {0} not among dependencies, skipping".With(taskId));
                return Task.FromResult<object>(null);
            }
            return AddEvent<object>("Task Succeeded", async retry =>
            {
                await StateChanged(taskId, RuleStateEnum.TaskSuccessful, eventTime);
                return null;
            }, user: user, eventTime: eventTime);
        }

        public Task TaskFailed(Guid taskId, IUserInfo user, DateTime eventTime)
        {
            if (IsIndependentOf(taskId))
            {
                _log.System.TraceDebug(TraceLogFacility.ChainTriggers, "Failed task {0} not among dependencies, skipping".With(taskId));
                return Task.FromResult<object>(null);
            }
            return AddEvent<object>("Task Failed", async retry =>
            {
                await StateChanged(taskId, RuleStateEnum.TaskFail, eventTime);
                return null;
            }, user: user, eventTime: eventTime);
        }

        private Task<T> AddEvent<T>(string label, Func<bool, Task<T>> eventAction = null, bool checkUpdated = false, bool tryTrigger = true, IUserInfo user = null, DateTime? eventTime = null)
        {
            // We capture this here to get the accurate current time when the action was initiated
            DateTime addTime = _clock.Now;
            // The caller's event time takes priority, else the time of queueing. This keeps queue
            // delay from shifting the time window check.
            return _eventProcessor.AddEvent(label, async retry =>
            {
                var result = default(T);
                if (eventAction != null)
                {
                    result = await eventAction(retry);
                }
                // Load, InfoChanged and RuleChanged have no action but still run a trigger check
                // after reloading.
                if (tryTrigger)
                {
                    await TryTrigger(eventTime ?? addTime, user);
                }
                return result;
            }, checkUpdated);
        }

        private async Task<bool> LoadChangedInfo(bool reset)
        {
            Guid updatedRule;
            lock (_ruleUpdateLock)
            {
                // Reset or an all-rules flag gives Guid.Empty, and so a full reload. Flags are
                // cleared under the same lock, so a change that arrives afterwards waits for the
                // next round.
                updatedRule = reset || _allRulesUpdated ? Guid.Empty : _updatedRule;
                _updatedRule = Guid.Empty;
                _allRulesUpdated = false;
            }

            // Example: rule X is flagged but not in the index, so the method returns true without
            // reloading. If X is indexed, the whole chain is reloaded.
            if (updatedRule != Guid.Empty && !_ruleIndex.ContainsKey(updatedRule))
            {
                return true;
            }
            return await LoadInfo();
        }

        private bool IsIndependentOf(Guid taskId)
        {
            lock (_dependencies)
            {
                // Example: with dependencies {A, B}, task C is independent and A is not. With an
                // empty set, no task is independent.
                return _dependencies.Count > 0 && !_dependencies.Contains(taskId);
            }
        }

        private async Task<bool> LoadInfo()
        {
            lock (_dependencies)
            {
                // Cleared first, so while loading, or after a failed or empty load, incoming task
                // events are not filtered.
                _dependencies.Clear();
            }
            _info = await _store.LoadCompositeEvent(_id);
            if (_info == null)
            {
                // A missing composite event gives false with name, rules and dependencies left
                // unchanged or cleared.
                return false;
            }

            lock (_nameLock)
            {
                _name = _info.Name;
            }
            // Only days, hours, minutes and seconds are copied. All zero means no time limit in
            // ChainRule.
            _timeLimit = new TimeSpan(_info.TimeConstraint.Days, _info.TimeConstraint.Hours, _info.TimeConstraint.Minutes,
                _info.TimeConstraint.Seconds);
            _ruleIndex.Clear();
            foreach (CompositeEventRule rule in _info.CompositeRules)
            {
                ITask task = rule.ReloadTask ?? rule.ExternalProgramTask as ITask ?? rule.UserSyncTask;
                if (task != null && rule.Operational != null)
                {
                    _ruleIndex[rule.ID] = new ChainRule(_log, _store, rule.ID, task.ID, rule.RuleState, rule.Operational);
                }
                else
                {
                    // Corrupt rules stay out of the index and do not count toward the all-rules
                    // check. A non-null task still enters the dependencies below.
                    _log.System.Error("Rule " + rule.ID + " is corrupt (task='" + task?.Name + "')");
                }
            }
            lock (_dependencies)
            {
                foreach (CompositeEventRule rule in _info.CompositeRules)
                {
                    var task = rule.ReloadTask ?? rule.ExternalProgramTask as ITask ?? rule.UserSyncTask;
                    if (task != null)
                    {
                        _dependencies.Add(task.ID);
                    }
                }
            }
            return true;
        }

        private async Task StateChanged(Guid targetId, RuleStateEnum state, DateTime changeTime)
        {
            // Rules are updated one after another, and each waits for its own store write. Each
            // rule filters by its own task ID.
            foreach (ChainRule rule in _ruleIndex.Values)
            {
                await rule.StateChange(targetId, state, changeTime);
            }
        }

        private async Task TryTrigger(DateTime changeTime, IUserInfo user)
        {
            // A disabled chain still records rule state changes but never evaluates or fires.
            if (!_info.Enabled)
            {
                return;
            }
            // Needs at least one indexed rule, and the action is called only when all of them
            // pass. Example: limit 10 min, A succeeds 10:00, B succeeds 10:05, so it fires. If B
            // instead succeeds at 10:12, A is outside its window and nothing fires.
            if (_ruleIndex.Count > 0 && _ruleIndex.Values.All(x => x.IsTriggeredAt(changeTime, _timeLimit)) &&
                _triggerAction(TaskId,user))
            {
                foreach (ChainRule rule in _ruleIndex.Values)
                {
                    await rule.Reset();
                }
                // The counter is increased in memory and then written back; this happens only
                // after all rules are reset.
                _info.Operational.TimesTriggered++;
                await _store.UpdateCompositeEventOperational(_info.Operational);
            }
        }
    }
}
