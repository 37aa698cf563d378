/*
 * Declares settings access for the local scheduler: an UpdatedEvent, an asynchronous refresh, the
 * local and master schedulers, the local engine and the local host name.
 */
using Scheduler.Monitoring.Logging.Scope;
using System;
using System.Threading.Tasks;

using Scheduler.Domain.Model;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Communication.Settings
{
    public interface ISettingsManager : IServiceInfoSupplier
    {
        event EventHandler<SettingsManager.EventArgs> UpdatedEvent;

        Task UpdateSettings();

        SchedulerService LocalScheduler { get; }
        SchedulerService MasterScheduler { get; }
        EngineService LocalEngine { get; }

        string LocalHostName { get; }
    }
}
