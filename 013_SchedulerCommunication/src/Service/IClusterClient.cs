using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Scheduler.Domain.Model;

namespace Scheduler.Communication.Service
{
    /// <summary>
    /// Lookups of scheduler, engine and repository services in the cluster. NotificationManager
    /// builds its callback URI from GetLocalNode and treats a null node or host name as unknown.
    /// </summary>
    public interface IClusterClient
    {
        /// <summary>
        ///     Gets the configuration of the server node on which this process is running.
        /// </summary>
        /// <returns>The configuration of the server node on which this process is running.</returns>
        Task<ServerNodeConfiguration> GetLocalNode();

        Task<EngineService> GetLocalEngine();

        Task<SchedulerService> GetLocalScheduler();

        /// <summary>
        ///     Gets the instance of the master scheduler.
        /// </summary>
        /// <returns>The master scheduler instance.</returns>
        Task<SchedulerService> GetMasterScheduler();

        Task<SchedulerService> GetScheduler(Guid serviceId);

        Task<List<SchedulerService>> GetAllSchedulers();

        /// <summary>
        /// Distinct from GetAllSchedulers, which returns every scheduler.
        /// </summary>
        Task<List<SchedulerService>> GetAllSchedulerSlaves();

        Task<RepositoryService> GetCentralRepository();
    }
}
