/*
 * Loads scheduler, engine and repository service records through the repository client and then
 * fills in their related records with more lookups by ID. Each service's server node configuration
 * is fetched by the ID it already carries. For schedulers, the service cluster named in that
 * configuration is fetched as well. A related lookup that returns null leaves the existing
 * reference in place. A missing service is passed back as null, except for the central repository,
 * which throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Domain.Model;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Communication.Service
{
    public class ClusterClient : IClusterClient
    {
        private readonly IRepositoryClient _repositoryClient;

        public ClusterClient(IRepositoryClient repositoryClient)
        {
            _repositoryClient = repositoryClient;
        }

        public async Task<ServerNodeConfiguration> GetLocalNode()
        {
            return await _repositoryClient.GetLocal<ServerNodeConfiguration>(full: false);
        }

        public async Task<SchedulerService> GetMasterScheduler()
        {
            var schedulers = await _repositoryClient.GetMany<SchedulerService>();
            // The first scheduler typed Master or MasterAndSlave is taken; with none, this is
            // null, and AddServerNodeConfiguration then does nothing.
            var masterScheduler = schedulers
                .FirstOrDefault(scheduler => 
                    scheduler.Settings.SchedulerServiceType == SchedulerServiceTypeEnum.Master ||
                    scheduler.Settings.SchedulerServiceType == SchedulerServiceTypeEnum.MasterAndSlave
                );

            await AddServerNodeConfiguration(masterScheduler);

            return masterScheduler;
        }

        public async Task<SchedulerService> GetLocalScheduler()
        {
            var localScheduler = await _repositoryClient.GetLocal<SchedulerService>(full: false);
            await AddServerNodeConfiguration(localScheduler);
            return localScheduler;
        }

        public async Task<EngineService> GetLocalEngine()
        {
            var localEngine = await _repositoryClient.GetLocal<EngineService>(full: false);
            // The engine gets only its node configuration, not the service cluster; its
            // ServerNodeConfiguration must be non-null here because the ID is read without a
            // check.
            if (localEngine != null)
            {
                var serverNodeConfiguration =
                    await _repositoryClient.Get<ServerNodeConfiguration>(localEngine.ServerNodeConfiguration.ID);
                if (serverNodeConfiguration != null)
                {
                    localEngine.ServerNodeConfiguration = serverNodeConfiguration;
                }
            }

            return localEngine;
        }

        public async Task<SchedulerService> GetScheduler(Guid serviceId)
        {
            var scheduler = await _repositoryClient.Get<SchedulerService>(serviceId);
            await AddServerNodeConfiguration(scheduler);
            return scheduler;
        }

        public async Task<List<SchedulerService>> GetAllSchedulerSlaves()
        {
            // Only schedulers typed exactly Master are dropped, so a MasterAndSlave scheduler
            // counts as a slave too.
            return (await GetAllSchedulers())
                .Where(s => s.Settings.SchedulerServiceType != SchedulerServiceTypeEnum.Master)
                .ToList();
        }

        public async Task<List<SchedulerService>> GetAllSchedulers()
        {
            var result = await _repositoryClient.GetMany<SchedulerService>();
            // Schedulers are enriched one after another, with up to two awaited lookups each; for
            // example, three schedulers cost up to six more Get calls.
            foreach (var schedulerService in result)
                await AddServerNodeConfiguration(schedulerService);
            return result;
        }

        public async Task<RepositoryService> GetCentralRepository()
        {
            // The filter selects repositories whose node is central, and exactly one must match: a
            // null result, zero matches or two or more all throw.
            var repositoryServices = await _repositoryClient.GetMany<RepositoryService>("ServerNodeConfiguration.IsCentral eq true");
            if (repositoryServices == null || repositoryServices.Count != 1)
            {
                throw new InvalidOperationException("Can't find one central repository");
            }
            var repositoryService = repositoryServices.First();
            var serverNodeConfiguration = _repositoryClient.Get<ServerNodeConfiguration>(repositoryService.ServerNodeConfiguration.ID).Result;
            if (serverNodeConfiguration != null)
            {
                repositoryService.ServerNodeConfiguration = serverNodeConfiguration;
            }
            return repositoryService;
        }

        /// <summary>
        /// A null scheduler is a no-op; the cluster lookup runs only once the node configuration
        /// was found, since the cluster ID is read from that loaded configuration.
        /// </summary>
        private async Task AddServerNodeConfiguration(SchedulerService schedulerService)
        {
            if (schedulerService != null)
            {
                var serverNodeConfiguration = await
                    _repositoryClient.Get<ServerNodeConfiguration>(schedulerService.ServerNodeConfiguration.ID);
                if (serverNodeConfiguration != null)
                {
                    schedulerService.ServerNodeConfiguration = serverNodeConfiguration;
                    var serviceCluster = await _repositoryClient.Get<ServiceCluster>(serverNodeConfiguration.ServiceCluster.ID);
                    if (serviceCluster != null)
                    {
                        schedulerService.ServerNodeConfiguration.ServiceCluster = serviceCluster;
                    }
                }
            }
        }
    }
}
