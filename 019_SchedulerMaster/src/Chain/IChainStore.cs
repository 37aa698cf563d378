/*
 * Persistence used by ChainTrigger and ChainRule: it loads composite events and writes back the
 * event-level and rule-level operational records, such as the firing counter and the rule state
 * and timestamp.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Scheduler.Domain.Model;

namespace Scheduler.Master.Chain
{
    using Task = System.Threading.Tasks.Task;
    public interface IChainStore
    {
        Task<List<CompositeEvent>> LoadAllCompositeEvents();
        Task<CompositeEvent> LoadCompositeEvent(Guid id);
        Task UpdateCompositeEventOperational(CompositeEventOperational operational);
        Task UpdateCompositeEventRuleOperational(CompositeEventRuleOperational operational);
    }
}
