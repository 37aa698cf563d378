/*
 * Runs a user directory sync by asking the repository to sync one directory, then polls that
 * directory until a new sync run has finished. Execution first reports Started, checks that the
 * directory is configured and operational, and records its SyncLastStarted as a baseline. It then
 * posts the sync request and polls. Any failure, including a run that did not end successfully, is
 * logged and reported through OnTaskFailed. Abort only sets a flag that ends polling and reports
 * Aborted, because the request already sent cannot be withdrawn.
 */
using System;
using System.Threading;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Slave.Tasks
{
    /// <summary>
    /// Facilitates syncing a user directory, sending a request to central node for execution.
    /// </summary>
    public class UserSyncTask : AbstractTask
    {
        private readonly ILogScope _log;
        /// <summary>
        /// Seconds slept before each poll; the default is 10.
        /// </summary>
        private readonly int _checkForCompletionDelay;
        private readonly IRepositoryClient _repositoryClient;
        /// <summary>
        /// Written by InternalAbort and read by the polling loop, which stops on its next check.
        /// </summary>
        private bool _aborting;

        
        /// <inheritdoc />
        /// <param name="userSyncTask">The task defintion.</param>
        /// <param name="user">The user executing this task.</param>
        /// <param name="checkForCompletionDelay">The delay in seconds between each check for directory sync completion.</param>
        public UserSyncTask(Domain.Model.UserSyncTask userSyncTask, IUserInfo user, ILogScope logScope, IRepositoryClient repositoryClient, int checkForCompletionDelay = 10) 
            : base(user, userSyncTask, userSyncTask.Operational)
        {
            _repositoryClient = repositoryClient;
            _checkForCompletionDelay = checkForCompletionDelay;
            _log = logScope.SubScope(GetType());
        }

        private Domain.Model.UserSyncTask DomainUserSyncTask => DomainTask as Domain.Model.UserSyncTask;

        /// <inheritdoc />
        protected override void InternalExecute()
        {
            Context.OnTaskStateChange(Id, Context.ExecutionId, TaskExecutionStatus.Started, String.Empty);
            try
            {
                _log.System.Info("Starting sync of user directory: " + DomainUserSyncTask.UserDirectory.Name);
                var userDirectory = GetUserDirectory();
                if (!userDirectory.Configured || !userDirectory.Operational)
                {
                    throw new TaskFailedException($"UserSyncTask failed: UserDirectory is not configured or not operational.");
                }
                // This baseline lets polling tell the newly requested run apart from an earlier
                // one.
                var syncStartTime = userDirectory.SyncLastStarted;

                // The request body is an array holding this one directory ID. Wait blocks until
                // the post completes, and any failure surfaces as an exception caught below.
                _repositoryClient.Post<Guid[], string>("/userdirectoryconnector/syncuserdirectories", new[] { DomainUserSyncTask.UserDirectory.ID }).Wait();

                if (CompletedSuccesfully(syncStartTime))
                {
                    Context.OnTaskSucceeded();
                }
                else
                {
                    throw new TaskFailedException($"UserSyncTask failed: ");
                }
            }
            catch (Exception e)
            {
                _log.System.Error($"User sync task failed to execute. User directory: {DomainUserSyncTask.UserDirectory.Name}", e);
                Context.OnTaskFailed(e);
            }
        }

        /// <inheritdoc />
        protected override void InternalAbort()
        {
            // Because polling checks this flag only before each sleep, it stops within one delay
            // plus one repository read, and the loop then returns false.
            _aborting = true;
            _log.System.Warn("Abort called for UserSyncTask for UserDirectory {0}. Will be flagged as error but task has been sent to central QRS and cannot be stopped", DomainUserSyncTask.UserDirectory.ID);
            Context.OnTaskStateChange(Id, Context.ExecutionId, TaskExecutionStatus.Aborted, String.Empty);
        }

        private Domain.Model.UserDirectory GetUserDirectory()
        {
            return _repositoryClient.Get<Domain.Model.UserDirectory>(DomainUserSyncTask.UserDirectory.ID).Result;
        }

        /// <summary>
        /// Example: baseline T0. Polls are skipped while SyncLastStarted is still T0 or the status
        /// is not Idle. Once a poll shows start T1 and Idle with SyncLastSuccessfulEnded T2, the
        /// result is T1 &lt; T2.
        /// </summary>
        private bool CompletedSuccesfully(DateTime syncLastStarted)
        {
            var success = false;
            while (!_aborting)
            {
                Thread.Sleep(TimeSpan.FromSeconds(_checkForCompletionDelay));
                var userDirectory = GetUserDirectory();
                if (userDirectory.SyncLastStarted == syncLastStarted ||
                    userDirectory.SyncStatus != SyncStatusEnum.Idle)
                    continue;

                // The comparison is strict: if the new run did not succeed,
                // SyncLastSuccessfulEnded keeps an older time that is earlier than the new start,
                // so the result is false.
                success = userDirectory.SyncLastStarted < userDirectory.SyncLastSuccessfulEnded;
                break;
            }

            return success;
        }
    }
}
