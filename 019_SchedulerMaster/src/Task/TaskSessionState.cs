/*
 * Holds one task run's execution result and its optional execution session in memory, and writes
 * them to ITaskStore. Prepare deletes earlier stored records and builds an unsaved Triggered
 * result. Start creates the session, and its first Update stores the session and the result.
 * Resume rebuilds state from a stored session instead. Later Update calls merge changes and store
 * them, and Finish deletes the session before writing the final result. Only SessionId is read and
 * written under a lock; the other fields have no locking.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.ExtendedFramework;
using Scheduler.Domain.Model;
using Scheduler.Master.Executor;
using Scheduler.Master.Info;
using Scheduler.Monitoring;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Task
{
    using Task = System.Threading.Tasks.Task;

    internal class TaskSessionState
    {
        private readonly Monitoring.Util.IClock _clock;
        private readonly ILogScope _log;
        private readonly ITaskStore _taskStore;

        /// <summary>
        /// Called only when StoreResult creates a new result record, with the result the store
        /// returned.
        /// </summary>
        private readonly Func<ExecutionResult, Task> _updateLastExectionResultAction;

        private ExecutionSession _sessionInfo;
        private ExecutionResult _resultInfo;

        /// <summary>
        /// Guid.Empty means no stored session; it gets a value only from Store creating a session
        /// or from a successful Resume.
        /// </summary>
        private Guid _sessionId;
        private readonly object _sessionIdLock = new object();

        public TaskSessionState(Monitoring.Util.IClock clock, ILogScope log, ITaskStore taskStore, Func<ExecutionResult, Task> updateLastExectionResultAction)
        {
            _clock = clock;
            _log = log.SubScope(GetType());
            _taskStore = taskStore;
            _updateLastExectionResultAction = updateLastExectionResultAction;
            // _sessionInfo is still null here, so SessionId starts as Guid.Empty and IsEstablished
            // starts false.
            SessionId = _sessionInfo?.ID ?? Guid.Empty ;
        }

        public Guid SessionId
        {
            get
            {
                lock (_sessionIdLock)
                {
                    return _sessionId;
                }
            }

            private set
            {
                lock (_sessionIdLock)
                {
                    _sessionId = value;
                }
            }
        }

        public bool IsEstablished => SessionId != Guid.Empty;

        public TaskExecutionStatus? Status => _resultInfo?.Status;

        /// <summary>
        /// These three members read _sessionInfo directly, so they need Start or Resume to have set
        /// a session first.
        /// </summary>
        public AbortReasonEnum AbortReason => _sessionInfo.AbortReason;

        public IUserInfo User => new UserInfo(_sessionInfo.User);

        public int Retries => _sessionInfo.Retries;

        /// <summary>
        /// Every nullable out value is null when there is no result, and failureReason is then "".
        /// </summary>
        public void SupplySessionInfo(out Guid sessionId, 
            out TaskExecutionStatus? status, 
            out DateTime? startTime, 
            out DateTime? stopTime, 
            out double? duration, 
            out string failureReason)
        {
            sessionId = SessionId;
            status = _resultInfo?.Status;
            startTime = _resultInfo?.StartTime;
            stopTime = _resultInfo?.StopTime;
            duration = _resultInfo?.Duration;

            if (_resultInfo != null)
            {
                // Joins only Error details that have a message. For example, errors "disk full"
                // and "timeout" plus one warning give "disk full ; timeout".
                failureReason = string.Join(" ; ",
                    _resultInfo.Details.
                        Where(detail => detail.DetailsType == DetailsTypeEnum.Error && !string.IsNullOrEmpty(detail.Message)).
                        Select(detail => detail.Message));
            }
            else
            {
                failureReason = "";
            }
        }

        /// <summary>
        /// The new detail has an empty ID, so the next StoreResult will save it.
        /// </summary>
        public ExecutionResultDetail Detail(DetailsTypeEnum detailsType, string message)
        {
            return new ExecutionResultDetail
            {
                DetailCreatedDate = _clock.Now,
                DetailsType = detailsType,
                Message = message,
            };
        }

        public async Task Prepare(Guid taskId, Guid appId, DateTime startTime)
        {
            // Clear(true) deletes the stored session and result if they have IDs, so an earlier
            // run's records are not reused. The new result below is not stored until the first
            // Update.
            await Clear(true);
            _resultInfo = new ExecutionResult
            {
                TaskID = taskId,
                ExecutionID = Guid.Empty,
                AppID = appId,
                ExecutingNodeID = Guid.Empty,
                ExecutingNodeName = string.Empty,
                Status = TaskExecutionStatus.Triggered,
                Duration = 0,
                StartTime = startTime,
                StopTime = DateTimeUtilities.SQLMinValue,
            };
        }

        /// <summary>
        /// Needs Prepare first, because it reads _resultInfo. The new session has no ID yet, and
        /// passing execution makes Update create it in the store.
        /// </summary>
        public async Task Start(IExecution execution, IUserInfo user, TaskInfo taskInfo, DateTime startTime)
        {
            _log.System.Debug("Creating New Execution Session");
            _sessionInfo = new ExecutionSession
            {
                User = user.OriginalFormat,
                App = taskInfo.App,
                AbortAt = execution.TimeoutTime(startTime),
                ReloadTask = taskInfo.ReloadTask,
                ExternalProgramTask = taskInfo.ExternalProgramTask,
                UserSyncTask = taskInfo.UserSyncTask,
            };

            // Built before Update runs; since no status is passed, this still shows the status
            // Prepare set.
            var message = FormatHelper.With("Changing task state to {0}", _resultInfo.Status);

            await Update("Session created", execution: execution).ConfigureAwait(false);

            _log.Audit.Log(UseCase.Initiating, message: message);
        }

        public async Task StartRetry(DateTime startTime, int retries)
        {
            // Replaces the result with an unsaved one, so StoreResult creates a new record and
            // calls the last-result callback. The task and app IDs are carried over, and
            // ExecutionID links the record to the existing session.
            _resultInfo = new ExecutionResult
            {
                TaskID = _resultInfo.TaskID,
                ExecutionID = _sessionInfo.ID,
                AppID = _resultInfo.AppID,
                ExecutingNodeID = Guid.Empty,
                ExecutingNodeName = string.Empty,
                Status = TaskExecutionStatus.Retry,
                Duration = 0,
                StartTime = startTime,
                StopTime = DateTimeUtilities.SQLMinValue,
            };

            // Passing retries makes storeSession true. Because the session already has an ID,
            // Store updates it after the new result is saved.
            await Update("Retry", retries: retries, abortReason: AbortReasonEnum.Undefined).ConfigureAwait(false);
        }

        public async Task<bool> Resume(ExecutionSession sessionInfo)
        {
            // The session is replaced even if this returns false, but SessionId changes only when
            // both the session and its result are found.
            _sessionInfo = sessionInfo;

            if (_sessionInfo.ExecutionResult == null)
            {
                return false;
            }
            _log.System.Debug("Loading Execution Result");
            _resultInfo = await _taskStore.LoadExecutionResult(_sessionInfo.ExecutionResult.ID).ConfigureAwait(false);
            if (_resultInfo == null)
            {
                return false;
            }
            SessionId = _sessionInfo.ID;

            return true;
        }

        /// <summary>
        /// Arguments left null keep the current values. When store is false, only the in-memory
        /// state changes.
        /// </summary>
        public async Task Update(string label, 
            TaskExecutionStatus? status = null, 
            ExecutionResultDetail detail = null,
            Guid? fileReferenceId = null, 
            string location = null, 
            long? size = null, 
            DateTime? stopTime = null, 
            IExecution execution = null,
            AbortReasonEnum? abortReason = null, 
            DateTime? abortTime = null, 
            int? retries = null, 
            bool store = true)
        {
            _log.System.Debug("Updating state: {0}", label);
            // The session is written only if one exists, the abort reason is not ApplicationStop,
            // and at least one session-related argument was given.
            var storeSession = _sessionInfo != null
                && abortReason != AbortReasonEnum.ApplicationStop
                && (abortReason != null 
                    || abortTime != null 
                    || retries != null 
                    || execution != null);
            var result = _resultInfo;
            var origStatus = result.Status;

            var statusChanged = status != null && status != origStatus;

            result.Status = status ?? result.Status;
            result.FileReferenceID = fileReferenceId ?? result.FileReferenceID;
            result.ScriptLogLocation = location ?? result.ScriptLogLocation;
            result.ScriptLogSize = size ?? result.ScriptLogSize;
            // The result always follows the current session's ID; for a session not yet stored
            // this is still Guid.Empty.
            result.ExecutionID = _sessionInfo?.ID ?? result.ExecutionID;

            var newNodeInfo = execution?.Executor.Info;
            if (newNodeInfo != null)
            {
                result.ExecutingNodeID = newNodeInfo.ID;
                result.ExecutingNodeName = newNodeInfo.ServerNodeConfiguration.HostName;
            }

            if (stopTime != null)
            {
                result.StopTime = stopTime.Value;
                // Duration is in milliseconds. For example, a start of 10:00:00 and a stop of
                // 10:00:02.5 give 2500.
                result.Duration = (int)(stopTime.Value - result.StartTime).TotalMilliseconds;
            }

            if (detail != null)
            {
                result.Details.Add(detail);
            }

            if (_sessionInfo != null)
            {
                var session = _sessionInfo;
                session.AbortReason = abortReason ?? session.AbortReason;
                session.AbortAt = abortTime ?? session.AbortAt;
                session.Retries = retries ?? session.Retries;
                session.ExecutingNode = execution?.Executor.Info ?? session.ExecutingNode;            
            }

            if (statusChanged)
            {
                var message = FormatHelper.With(
                    "Changing task state from {0} to {1}",
                    origStatus, status);

                _log.Audit.Log(UseCase.Updating, message: message);

                // The same audit message is kept as an Information detail and saved with the
                // result.
                result.Details.Add(Detail(DetailsTypeEnum.Information, message));

                if (result.Status.IsTerminal())
                {
                    _log.TaskExecution.Info("Task execution finished");
                }
            }

            // Checked after the merge above, so once ApplicationStop is recorded on the held
            // session, nothing is stored at all, including the result.
            var skipStoring = _sessionInfo != null 
                && _sessionInfo.AbortReason == AbortReasonEnum.ApplicationStop; 

            if (store && !skipStoring)
            {
                await Store(storeSession).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// If no result is found, _resultInfo becomes null. If one is found, it is aborted and only
        /// the result is written, since no session is held.
        /// </summary>
        public async Task ResetResult(Guid id)
        {
            _resultInfo = await _taskStore.LoadExecutionResult(id).ConfigureAwait(false);
            if (_resultInfo != null)
            {
                var detail = Detail(DetailsTypeEnum.Warning, 
                    "Execution result in non-terminal state found but no session, resetting");

                await Update("Reset when in non-terminal state and no session", 
                    status: TaskExecutionStatus.Aborted,
                    detail: detail).ConfigureAwait(false);
            }            
        }

        public async Task Finish(DateTime stopTime, 
            TaskExecutionStatus? status = null, 
            ExecutionResultDetail detail = null,
            AbortReasonEnum? abortReason = null)
        {
            // With clearSession set, a stored session is deleted and set to null, so the following
            // Update writes only the result. With ApplicationStop, the session is kept and gets
            // that reason, which makes Update skip storing.
            await Clear(false, clearSession: abortReason!=AbortReasonEnum.ApplicationStop).ConfigureAwait(false);
            if (_resultInfo != null)
            {
                await Update("Finish", status, detail, stopTime: stopTime, abortReason: abortReason).ConfigureAwait(false);
            }
        }

        private async Task Store(bool storeSession)
        {
            // On the first store, the session is saved with the result attached. Its new ID is
            // copied to the result and to SessionId, and storeSession is cleared so the session is
            // not written twice.
            if (storeSession && _sessionInfo.ID == Guid.Empty)
            {
                _sessionInfo.ExecutionResult = _resultInfo;
                _sessionInfo = await _taskStore.StoreExecutionSession(_sessionInfo).ConfigureAwait(false);
                
                _resultInfo.ExecutionID = _sessionInfo.ID;
                SessionId = _sessionInfo.ID;
                storeSession = false;
            }

            await StoreResult().ConfigureAwait(false);
            
            // An existing session is updated after StoreResult, so it points at the saved result
            // and its saved details.
            if (storeSession)
            {
                _sessionInfo.ExecutionResult = _resultInfo;
                await _taskStore.UpdateExecutionSession(_sessionInfo).ConfigureAwait(false);
            }
        }

        private async Task StoreResult()
        {
            var ix = 0;
            // ToList takes a copy, so replacing entries by index during the loop does not change
            // the list being enumerated. ix keeps each saved detail in the same position.
            foreach (var detail in _resultInfo.Details.ToList())
            {
                if (detail.ID == Guid.Empty)
                {
                    _log.System.Debug("Storing Detail");
                    _resultInfo.Details[ix] = await _taskStore.StoreExecutionResultDetail(detail).ConfigureAwait(false);
                }

                ix++;
            }

            // An empty ID means the result was never saved: it is stored and the callback runs.
            // Otherwise the existing record is updated.
            if (_resultInfo.ID == Guid.Empty)
            {
                _log.System.Debug("Storing Result");
                _resultInfo = await _taskStore.StoreExecutionResult(_resultInfo).ConfigureAwait(false);

                await _updateLastExectionResultAction(_resultInfo).ConfigureAwait(false);
            }
            else
            {
                _log.System.Debug("Updating Result");
                await _taskStore.UpdateExecutionResult(_resultInfo).ConfigureAwait(false);
            }
        }

        private async Task Clear(bool clearResult = false, bool clearSession = true)
        {
            // Only records that have a stored ID are deleted. An unsaved session or result stays
            // in memory.
            if (clearSession && _sessionInfo != null && _sessionInfo.ID != Guid.Empty)
            {
                _log.System.Debug("Deleting Session");
                await _taskStore.DeleteExecutionSession(_sessionInfo).ConfigureAwait(false);
                _sessionInfo = null;
            }
            if (clearResult && _resultInfo != null && _resultInfo.ID != Guid.Empty)
            {
                _log.System.Debug("Deleting Result");
                await _taskStore.DeleteExecutionResult(_resultInfo).ConfigureAwait(false);
                _resultInfo = null;
            }
        }
    }
}
