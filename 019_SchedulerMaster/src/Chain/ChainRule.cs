/*
 * Tracks one rule of a composite event. It keeps the rule's operational record, which holds the
 * current state and a timestamp for the one task the rule watches. StateChange updates the record
 * and writes it to the store when that task reports a new state. IsTriggeredAt checks, using only
 * memory, whether the required state is reached inside the time window. Reset clears the record
 * after the chain fires.
 */
using JetBrains.Annotations;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Extensions;
using System;
using System.Threading.Tasks;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Chain
{
    using Task = System.Threading.Tasks.Task;
    internal class ChainRule
    {
        private readonly ILogScope _log;
        private readonly IChainStore _store;
        private readonly Guid _taskId;
        private readonly RuleStateEnum _triggerState;
        /// <summary>
        /// The same CompositeEventRuleOperational instance the trigger loaded with the rule; it is
        /// changed in place and then written back through the store.
        /// </summary>
        private readonly CompositeEventRuleOperational _operational;

        public ChainRule([NotNull] ILogScope logScope, IChainStore store, Guid ruleId, Guid taskId, RuleStateEnum triggerState,
            CompositeEventRuleOperational operational)
        {
            _log = logScope.SubScope(GetType(), () => "Rule {0}".With(ruleId));
            _store = store;
            _taskId = taskId;
            _triggerState = triggerState;
            _operational = operational;
        }

        internal DateTime ChangeTime { get => _operational.TimeStamp; }

        internal async Task StateChange(Guid taskId, RuleStateEnum state, DateTime changeTime)
        {
            // The owning trigger sends every task event to every rule, so each rule ignores events
            // for tasks other than its own.
            if (taskId != _taskId)
            {
                return;
            }
            _log.System.Debug("Task change from {0} to {1}".With(_operational.CurrentState, state));
            // Memory is updated before the store write, so a failed write still leaves the new
            // state and time in this object.
            _operational.CurrentState = state;
            _operational.TimeStamp = changeTime;
            await _store.UpdateCompositeEventRuleOperational(_operational);
        }

        internal bool IsTriggeredAt(DateTime time, TimeSpan timeLimit)
        {
            // A zero limit turns off the window. Example: change at 10:00 with a 5-minute limit
            // passes at 10:04 and fails at 10:06. Only the upper bound is checked.
            bool withinTime = timeLimit == TimeSpan.Zero || time <= ChangeTime.Add(timeLimit);
            bool stateSatisfied = _operational.CurrentState == _triggerState;
            _log.System.Debug("Trigger evaluated: time is {0}, state is {1}".With(withinTime, stateSatisfied));
            return withinTime && stateSatisfied;
        }

        internal async Task Reset()
        {
            _log.System.Debug("Reset");
            // With the SQL minimum as timestamp, any non-zero window ends far in the past, so the
            // time check fails until a new state change arrives.
            _operational.TimeStamp = DateTimeUtilities.SQLMinValue;
            _operational.CurrentState = RuleStateEnum.Undefined;
            await _store.UpdateCompositeEventRuleOperational(_operational);
        }
    }
}
