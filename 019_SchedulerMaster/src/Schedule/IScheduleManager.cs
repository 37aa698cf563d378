/*
 * Schedule lifecycle and trigger add, change and delete notices. Unlike IChainManager, every
 * member here is synchronous.
 */
using System;
using System.Threading;

namespace Scheduler.Master.Schedule
{
    public interface IScheduleManager
    {
        void Activate(CancellationToken? cancellation = null);
        void Deactivate();
        void Shutdown();
        void Refresh(CancellationToken? cancellation = null);

        void TriggerAdded(Guid triggerId);
        void TriggerChanged(Guid triggerId);
        void TriggerDeleted(Guid triggerId);
    }
}
