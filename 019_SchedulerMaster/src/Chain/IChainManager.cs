/*
 * Contract for owning the set of chain triggers. It covers activation, refresh, deactivation and
 * shutdown, lookup by ID, and notices about trigger and rule definition changes. It also receives
 * task triggered, succeeded and failed notices that carry a user but, unlike ChainTrigger's
 * methods, no event time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Domain.Model;

namespace Scheduler.Master.Chain
{
    using Task = System.Threading.Tasks.Task;
    public interface IChainManager
    {
        /// <summary>
        /// Listeners receive a triggered task's ID and the user.
        /// </summary>
        void AddTriggerListener(Action<Guid, IUserInfo> listener);
        Task Activate(CancellationToken? cancellation = null);
        Task Refresh(CancellationToken? cancellation = null);
        Task Deactivate();
        Task Shutdown();

        List<ChainTrigger> GetAll();
        ChainTrigger Get(Guid triggerId);
        Task TriggerAdded(Guid triggerId);
        Task TriggerChanged(Guid triggerId);
        Task TriggerDeleted(Guid triggerId);
        Task TriggerRuleChange(Guid ruleId);
        Task TaskTriggered(Guid taskId, IUserInfo user);
        Task TaskSucceeded(Guid taskId, IUserInfo user);
        Task TaskFailed(Guid taskId, IUserInfo user);
    }
}
