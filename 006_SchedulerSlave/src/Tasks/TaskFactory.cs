/*
 * Turns a repository task ID into a runnable task object. The task is loaded twice: first
 * generically to learn its type, then as that concrete type. Create then builds the matching
 * ReloadTask, ExternalProgramTask or UserSyncTask with the dependencies it needs. The user a
 * reload runs as depends on the impersonation mode last set by UpdateFactorySettings. A user sync
 * task gets its own repository client aimed at the central node that the cluster client reports.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Scheduler.Communication.Service;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Domain.Model;
using Scheduler.EngineWrapper;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using System.Threading.Tasks;
using Garvovex.Sense.ExtendedFramework.Extensions;

namespace Scheduler.Slave.Tasks
{
    internal class TaskFactory : ITaskFactory
    {
        private readonly IClusterClient _clusterClient;
        private readonly IRepositoryClient _repositoryClient;
        private readonly IRepositoryClientFactory _repositoryClientFactory;
        private readonly ILogScope _log;
        private readonly IEngineConnectionManager _engineConnectionManager;
        private readonly IProcessManager _processManager;
        private readonly Func<IEngineConnectionHandle, ILogScope, IReloadProvider> _reloadProviderFactory;
        /// <summary>
        /// Set only through UpdateFactorySettings; it is read by GetReloadingUser on each reload
        /// task created afterwards.
        /// </summary>
        private bool _taskImpersonationMode;

        public TaskFactory(IClusterClient clusterClient, IRepositoryClient repositoryClient, IRepositoryClientFactory repositoryClientFactory,
            ILogScope logScope, IEngineConnectionManager engineConnectionManager, IProcessManager processManager,
            Func<IEngineConnectionHandle, ILogScope, IReloadProvider> reloadProviderFactory)
        {
            _clusterClient = clusterClient;
            _repositoryClient = repositoryClient;
            _repositoryClientFactory = repositoryClientFactory;
            _log = logScope.SubScope(GetType());
            _engineConnectionManager = engineConnectionManager;
            _processManager = processManager;
            _reloadProviderFactory = reloadProviderFactory;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "we can't call dipose on the result-object as that would ruin the purpose of this function")]
        public ISchedulerTask Create(Guid taskId, IUserInfo user, ILogScope logScope)
        {
            var abstractTask = LoadRepositoryTask(taskId);
            switch (abstractTask.TaskType)
            {
                case TaskTypeEnum.Reload:
                    {
                        var reloadTask = (Domain.Model.ReloadTask)abstractTask;
                        // The async lookup is waited on synchronously because Create itself is
                        // synchronous.
                        var reloadingUser = GetReloadingUser(reloadTask).GetAwaiter().GetResult();
                        logScope.System.Info(Format.AsInvariant($"The reload user for task {taskId} is set to {reloadingUser.UserDirectory}\\{reloadingUser.UserId}"));
                        return new ReloadTask(reloadTask, user, _engineConnectionManager, logScope, _reloadProviderFactory, _repositoryClient, reloadingUser);
                    }
                case TaskTypeEnum.ExternalProgram:
                    {
                        var externalProgramTask = (Domain.Model.ExternalProgramTask) abstractTask;
                        return new ExternalProgramTask(externalProgramTask, user, _processManager, logScope);
                    }
                case TaskTypeEnum.UserSync:
                    {
                        var userDirectoryProviderTask = (Domain.Model.UserSyncTask)abstractTask;
                        // A null central-repository result gives a null host name and the
                        // exception below.
                        var hostName = _clusterClient.GetCentralRepository().GetAwaiter().GetResult()?.ServerNodeConfiguration.HostName;
                        if (hostName == null)
                            throw new InvalidOperationException("Could not locate central repository.");
                        const int port = 4242;
                        var repositoryServiceUri = new UriBuilder("https", hostName, port, "qrs").Uri;
                        // A new client is created for each user sync task, aimed at that central
                        // node rather than at the factory's own repository client.
                        var sharedRepositoryClientForUserSyncTask = _repositoryClientFactory.Create(repositoryServiceUri);
                        return new UserSyncTask(userDirectoryProviderTask, user, logScope, sharedRepositoryClientForUserSyncTask);

                    }

                // Any task type not listed is logged and rejected.
                default:
                    _log.System.Error("Not possible to create task of type: " + abstractTask.TaskType);
                    throw new NotImplementedException("TaskType not implemented");
            }
        }

        public void UpdateFactorySettings(bool taskImpersonationMode)
        {
            _taskImpersonationMode = taskImpersonationMode;
        }

        private Domain.Model.ITask LoadRepositoryTask(Guid taskId)
        {
            // This first read only determines TaskType; the typed read below returns the concrete
            // model so the casts in Create succeed.
            var abstractTask = _repositoryClient.GetTask(taskId).Result;
            if (abstractTask == null)
                return null;

            switch (abstractTask.TaskType)
            {
                case TaskTypeEnum.Reload:
                    return _repositoryClient.Get<Domain.Model.ReloadTask>(abstractTask.ID).Result;

                case TaskTypeEnum.ExternalProgram:
                    return _repositoryClient.Get<Domain.Model.ExternalProgramTask>(abstractTask.ID).Result;

                case TaskTypeEnum.UserSync:
                    return _repositoryClient.Get<Domain.Model.UserSyncTask>(abstractTask.ID).Result;

                default:
                    _log.System.Error("Not possible to load task of type: " + abstractTask.TaskType);
                    throw new NotImplementedException(FormatHelper.With("Not possible to load task of type: {0}", abstractTask.TaskType));
            }
        }

        /// <summary>
        /// With impersonation off, reloads run as the scheduler user; with it on, the app is read
        /// from the repository and its owner's directory and user ID are used.
        /// </summary>
        private async Task<IUserInfo> GetReloadingUser(Domain.Model.ReloadTask task)
        {
            if (!_taskImpersonationMode)
                return UserInfo.SchedulerUser;

            var repositoryApp = await _repositoryClient.Get<Domain.Model.App>(task.App.ID);
            return new UserInfo(repositoryApp.Owner.UserDirectory, repositoryApp.Owner.UserId);
        }
    }
}
