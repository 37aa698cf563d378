/*
 * Runs one task session on the master side. It reserves an execution on a slave executor, starts
 * or resumes it, reacts to the state changes, messages and timeouts reported for it, and closes
 * the session. Result data is kept in TaskSessionState, which nearly every step updates; this
 * class itself holds only the current IExecution and a removed flag. Executor callbacks are
 * compared by reference against the current execution, and callbacks for any other execution are
 * ignored. Failures other than Manual or Inactive aborts lead to Retry, which repeats the
 * precondition check, reservation and start. FinishSession finalizes the state and, while the
 * session is not yet removed, releases the execution and hands the session to the remove callback.
 */
namespace Scheduler.Master.Task
{
    using Task = System.Threading.Tasks.Task;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;

    using Scheduler.Domain.Model;
    using Scheduler.Master.Executor;
    using Scheduler.Monitoring;
    using Scheduler.Monitoring.Logging;
    using Scheduler.Monitoring.Logging.Scope;
    using Scheduler.Monitoring.Util;

    using Garvovex.Sense.Common;
    using Garvovex.Sense.Common.Logging;

    using ILogScope = Scheduler.Monitoring.Logging.Scope.ILogScope;

    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    internal class TaskSession : ISessionInfoSupplier, IExecutorInfoSupplier
    {
        /// <summary>
        /// Stores the dependencies and builds the TaskSessionState. The state uses the same
        /// sub-scoped log, so its entries carry this session's context.
        /// </summary>
        public TaskSession(
            IClock clock,
            ILogScope logScope,
            IMetrics metrics,
            ITaskStore taskStore,
            Func<int, Task> checkPreconditionsAction,
            Func<Task<IExecution>> executionFactory,
            IUserInfo user,
            Func<ExecutionResult, Task> updateLastExectionResultAction,
            Action<TaskSession, TaskSessionProgress, IUserInfo> removeAction,
            ITaskSessionProgressTranslator progressTranslator)
        {
            this._clock = clock;
            // The sub-scope keeps this instance as its executor and session info supplier and
            // reads _execution and _state through the Supply methods, so _state has to be assigned
            // in this constructor.
            this._log = logScope.SubScope(this.GetType(), executorInfoSupplier: this, sessionInfoSupplier: this);
            this._metrics = metrics.With(this._log);

            this._checkPreconditionsAction = checkPreconditionsAction;
            this._executionFactory = executionFactory;
            this._user = user;
            this._state = new TaskSessionState(this._clock, this._log, taskStore, updateLastExectionResultAction);
            this._removeAction = removeAction;
            this._progressTranslator = progressTranslator;
        }

        /// <summary>
        /// The session id belongs to the state, not to this class.
        /// </summary>
        internal Guid Id => this._state.SessionId;

        /// <summary>
        /// Reports Guid.Empty and a null name until an execution is reserved and after Drop has
        /// cleared it. Otherwise it delegates to the current execution's executor.
        /// </summary>
        public void SupplyExecutorInfo(out Guid executorId, out string executorName)
        {
            if (this._execution != null)
            {
                this._execution.Executor.SupplyExecutorInfo(out executorId, out executorName);
            }
            else
            {
                executorId = Guid.Empty;
                executorName = null;
            }
        }

        /// <summary>
        /// The user always comes from the constructor, even when an abort was requested by a
        /// different user. All other values come from the state.
        /// </summary>
        public void SupplySessionInfo(
            out Guid sessionId,
            out IUserInfo user,
            out TaskExecutionStatus? status,
            out DateTime? startTime,
            out DateTime? stopTime,
            out double? duration,
            out string failureReason)
        {
            user = this._user;
            this._state.SupplySessionInfo(out sessionId, out status, out startTime, out stopTime, out duration, out failureReason);
        }

        /// <summary>
        /// Runs these steps in order: prepare a result record, check preconditions with retry count
        /// 0, record the initiation, reserve an execution, then execute. Each failed step ends in a
        /// FinishSession with no status, after the failing step has already written its own status
        /// and detail to the state. Nothing happens if the session was already removed.
        /// </summary>
        public async Task Start(Scheduler.Master.Info.TaskInfo taskInfo)
        {
            if (this._removed) return;

            this._log.System.Info("Starting Session");
            // A single start time is taken here and passed to Prepare, to the state start and to
            // the execution start, so all three agree.
            var startTime = this._clock.Now;

            this._log.System.TraceInfo(TASKS, "Creating New Execution Result");
            // A task without an App is prepared with Guid.Empty as the app id.
            await this._state.Prepare(taskInfo.Id, taskInfo.App?.ID ?? Guid.Empty, startTime);

            this._log.System.TraceInfo(TASKS, "Checking Preconditions ");
            if (!await this.CheckPreconditions(0))
            {
                this._log.System.Warn("Will not start, preconditions not met");
                await this.FinishSession();
                return;
            }

            // The status in this detail is whatever Prepare left in the state.
            await this._state.Update($"Execution result initiated", detail: this._state.Detail(DetailsTypeEnum.Information, FormatHelper.With("Changing task state to {0}", this._state.Status)));


            if (!await this.ReserveExecution(this._executionFactory))
            {
                this._log.System.Warn("Failed to start session");
                await this.FinishSession();
                return;
            }

            this._log.System.TraceInfo(TASKS, "Executing task");
            // This lambda runs inside ExecuteTask's try block, after the start detail is recorded
            // and before execution.Start. An exception from state.Start is therefore handled as a
            // start failure.
            await this.ExecuteTask(startTime, async () =>
            {
                await this._state.Start(this._execution, this._user, taskInfo, startTime);
                this._metrics.TaskAttemptedStart();
            });
        }

        /// <summary>
        /// Rebuilds the session from a stored ExecutionSession. The session is finished as Reset if
        /// the state cannot resume, if no execution can be reserved, or if the reserved execution
        /// is not running. Otherwise the execution resumes with the stored AbortAt, and no new
        /// start is sent.
        /// </summary>
        public async Task Resume(ExecutionSession sessionInfo, Func<IExecution> resumedExecutionFactory)
        {
            this._log.System.Info("Resuming Session");

            if (!await this._state.Resume(sessionInfo))
            {
                var detail = this._state.Detail(DetailsTypeEnum.Warning, "Execution session found but could not be resumed, session deleted");
                await this.FinishSession(TaskExecutionStatus.Reset, detail);
                return;
            }

            // Wraps the synchronous factory in the asynchronous signature that ReserveExecution
            // expects.
            Func<Task<IExecution>> executionFactory = () => Task.FromResult(resumedExecutionFactory());

            // Because of short-circuit evaluation, IsRunning is only read after a successful
            // reservation, when _execution is known to be non-null.
            if (!await this.ReserveExecution(executionFactory) || !this._execution.IsRunning)
            {
                this._log.System.Warn("Execution session found during resume is not running in any slave scheduler and will be deleted.");
                var detail = this._state.Detail(DetailsTypeEnum.Warning, "Execution session found but task not running in the slave scheduler, session deleted");
                await this.FinishSession(TaskExecutionStatus.Reset, detail);
                return;
            }

            this._execution.Resume(this._clock.Now, sessionInfo.AbortAt);
        }

        /// <summary>
        /// A null sessionInfo, or a session with no current execution, is finished as Reset.
        /// Otherwise the state is reloaded from sessionInfo through Resume, and that call's boolean
        /// result is not checked.
        /// </summary>
        public async Task Reset(ExecutionSession sessionInfo)
        {
            this._log.System.Info("Resetting Session");
            if (sessionInfo == null)
            {
                this._log.System.Warn("ExecutionSession not in repository, will be terminated.");
                var detail = this._state.Detail(DetailsTypeEnum.Warning, "Execution session not saved in store, terminated");
                await this.FinishSession(TaskExecutionStatus.Reset, detail);
                return;
            }

            if (this._execution == null)
            {
                this._log.System.Warn("Execution session found during reset is not running in any slave scheduler and will be deleted");
                var detail = this._state.Detail(DetailsTypeEnum.Warning, "Execution session found but task not running in the slave scheduler, session deleted");
                await this.FinishSession(TaskExecutionStatus.Reset, detail);
                return;
            }

            await this._state.Resume(sessionInfo);
        }

        public async Task ResetResult(Guid id)
        {
            this._log.System.Info("Resetting Result");
            await this._state.ResetResult(id);
        }

        /// <summary>
        /// A timeout reported for an execution that was already released or replaced fails the
        /// reference check and does nothing. A null user makes Abort fall back to the session's own
        /// user.
        /// </summary>
        public async Task ExecutionTimeout(IExecution execution)
        {
            if (execution == this._execution)
            {
                await this.Abort(null, AbortReasonEnum.Timeout);
            }
        }

        /// <summary>
        /// A session that was never established is finished as Aborted at once. Otherwise the
        /// execution is asked to abort. For every reason except Inactive, the session then stays
        /// open in AbortInitiated until the executor reports Aborted or AbortTimeout fires. An
        /// Inactive reason, or a failed abort call, finishes the session immediately.
        /// </summary>
        public async Task Abort(IUserInfo user, AbortReasonEnum reason)
        {
            if (this._removed) return;

            this._log.System.Info("Aborting session for reason: {0}", reason);
            // This metric is counted before the establishment check, so it is also counted for
            // sessions that were never established.
            this._metrics.TaskAttemptedStop();

            if (!this._state.IsEstablished)
            {
                this._log.System.Debug("Session was never established, nothing to abort");
                await this.FinishSession(TaskExecutionStatus.Aborted, null, reason);
                return;
            }

            // For example, Manual or Timeout waits for the executor to confirm, while Inactive
            // finishes the session right away.
            bool waitForAbortedFromExecutor = reason != AbortReasonEnum.Inactive;
            ExecutionResultDetail detail = null;
            try
            {
                if (this._execution != null)
                {
                    // A null or empty user is replaced by the session's user, so every abort
                    // carries a user.
                    await this._execution.Abort(this._clock.Now, this._state.SessionId, user == null || user.IsEmpty ? this._user : user);
                }
            }
            catch (Exception e)
            {
                // Once the abort call has failed, the executor cannot be relied on to report back,
                // so the session finishes now with an error detail.
                waitForAbortedFromExecutor = false;
                this._log.System.Error("Failed to abort task at slave scheduler", e);
                this._log.Audit.Log(UseCase.TaskAbort, message: FormatHelper.With("Unexpected exception in TryStopTask {0}. Exception message: {1}", this.GetTaskName(), e.Message), resultCode: LogConstants.UNEXPECTED_EXCEPTION_CAUGHT);
                detail = this._state.Detail(DetailsTypeEnum.Error, FormatHelper.With("Failed to abort task in slave scheduler: {0}", e.Message));
            }

            if (waitForAbortedFromExecutor)
            {
                // The stored abort reason is read back in HandleExecutionStateChange when Aborted
                // arrives. There it decides between finishing the session and retrying.
                await this._state.Update("Abort initiated", TaskExecutionStatus.AbortInitiated, abortReason: reason);
            }
            else
            {
                await this.FinishSession(TaskExecutionStatus.Aborted, detail, reason);
            }
        }

        /// <summary>
        /// Handles an executor that never confirmed the abort. The session finishes as Aborted with
        /// a warning naming the executor, and no abort reason is passed.
        /// </summary>
        public async Task AbortTimeout(IExecution execution)
        {
            if (execution == this._execution)
            {
                var detail = this._state.Detail(DetailsTypeEnum.Warning, FormatHelper.With("Timeout while aborting task in slave scheduler: {0}", execution.Executor.Name));
                await this.FinishSession(TaskExecutionStatus.Aborted, detail);
            }
        }

        /// <summary>
        /// Detaches the session without finishing the state and without calling the remove
        /// callback. _execution is cleared before Release, so later callbacks for the old execution
        /// fail the reference check. _removed blocks Start and Abort and stops FinishSession from
        /// removing the session a second time.
        /// </summary>
        public void Drop()
        {
            var oldExecution = this._execution;
            this._execution = null;
            this._removed = true;
            if (oldExecution != null)
                oldExecution.Release();
        }

        /// <summary>
        /// Maps the reported status. Started, Queued and Aborting only update the state.
        /// FinishedSuccess finishes the session. FinishedFail goes to failure handling with reason
        /// Undefined, which leads to a retry. Aborted uses the stored abort reason. Any other
        /// status is logged and ignored.
        /// </summary>
        public async Task HandleExecutionStateChange(IExecution execution, TaskExecutionStatus newState, string message)
        {
            if (execution != this._execution)
            {
                this._log.System.Warn("Received execution update for wrong execution session(id) {0}, ignoring", execution.Id);
                return;
            }

            this._log.System.Info(FormatHelper.With("Execution State Change to {0}", newState));
            if (this._removed) return;

            ExecutionResultDetail detail = null;
            // A non-empty message becomes both an audit entry and an information detail. A null or
            // empty message adds no detail.
            if (!string.IsNullOrEmpty(message))
            {
                this._log.Audit.Log(UseCase.TaskExecution, message: message);
                detail = this._state.Detail(DetailsTypeEnum.Information, message);
            }

            if (newState == TaskExecutionStatus.Started || newState == TaskExecutionStatus.Queued || newState == TaskExecutionStatus.Aborting)
            {
                await this._state.Update("State change", newState, detail);
            }
            else if (newState == TaskExecutionStatus.FinishedSuccess)
            {
                await this.FinishSession(newState, detail);
            }
            else if (newState == TaskExecutionStatus.FinishedFail)
            {
                await this.HandleExecutionFailure(newState, AbortReasonEnum.Undefined, detail);
            }
            else if (newState == TaskExecutionStatus.Aborted)
            {
                // For example, an abort with reason Manual ends the session here, while a Timeout
                // abort records the failure and calls Retry.
                await this.HandleExecutionFailure(newState, this._state.AbortReason, detail);
            }
            else
            {
                this._log.System.Error("Unexpected execution state transition message received, {0} to {1}, ignoring", this._state.Status, newState);
            }
        }

        /// <summary>
        /// Records the message as an information detail without changing the status.
        /// </summary>
        public async Task HandleExecutionMessage(IExecution execution, string message)
        {
            if (execution != this._execution)
            {
                this._log.System.Warn("Received execution update for wrong execution session(id) {0}, ignoring", execution.Id);
                return;
            }

            this._log.System.Info(FormatHelper.With("Message from slave: {0}", message));
            this._log.Audit.Log(UseCase.TaskExecution, message: message);
            await this._state.Update("Execution message", detail: this._state.Detail(DetailsTypeEnum.Information, message));
        }

        /// <summary>
        /// Stores the archived script log's id, location and size on the result, together with an
        /// information detail.
        /// </summary>
        public async Task HandleExecutionScriptLogArchived(IExecution execution, ArchivedScriptLog archivedScriptLog)
        {
            if (execution != this._execution)
            {
                this._log.System.Warn("Received execution update for wrong execution session(id) {0}, ignoring", execution.Id);
                return;
            }

            this._log.System.Info(FormatHelper.With("Execution script log archived: {0}", archivedScriptLog.Id));
            await this._state.Update("Execution script log archived", 
                fileReferenceId: archivedScriptLog.Id, 
                location: archivedScriptLog.Location, 
                size: archivedScriptLog.Size, 
                detail: this._state.Detail(DetailsTypeEnum.Information, "Reference to scriptlog added"));
        }

        /// <summary>
        /// Requires a reserved _execution. Any exception while recording the start detail, running
        /// the prepare action or sending the start is treated as a start failure.
        /// </summary>
        private async Task ExecuteTask(DateTime startTime, Func<Task> prepareExecutionAction)
        {
            try
            {
                this._log.System.Info("Sending task to slave scheduler");

                var detail = this._state.Detail(DetailsTypeEnum.Information, FormatHelper.With("Trying to start task. Sending task to slave scheduler {0}", this._execution.Executor.Name));
                await this._state.Update("Execution start detail", detail: detail);

                await prepareExecutionAction();

                this._log.Audit.Log(UseCase.TaskStart, message: FormatHelper.With("Sending task {0} to slave-node {1} (Slavenode id: {2})", this.GetTaskName(), this._execution.Executor.Name, this._execution.Executor.Id));

                // Sends the session id and the state's user, not the constructor's user.
                await this._execution.Start(startTime, this.Id, this._state.User);

                this._log.Audit.Log(UseCase.TaskStart, message: "Task sent to execution node");

                this._metrics.TaskStartedMaster();
            }
            catch (Exception e)
            {
                this._log.System.Error("Failed to start task on slave scheduler", e);
                var detail = this._state.Detail(DetailsTypeEnum.Error, "Failed to start task in slave scheduler");
                // Failing with reason Undefined routes the session to Retry. A start that keeps
                // failing therefore repeats until CheckPreconditions refuses, for example by
                // raising MaxRetriesReachedException.
                await this.HandleExecutionFailure(TaskExecutionStatus.Error, AbortReasonEnum.Undefined, detail);
            }
        }

        /// <summary>
        /// Releases any previous execution, then asks the factory for a new one. Known reservation
        /// exceptions become an Error status with a detail, and the state is updated in every case
        /// except ExecutionStoreException. Returns true only when no status was set, meaning an
        /// execution was obtained.
        /// </summary>
        private async Task<bool> ReserveExecution(Func<Task<IExecution>> executionFactory)
        {
            this._log.System.TraceInfo(TASKS, "Releasing old execution");
            // Clearing the field before calling the factory leaves _execution null if the factory
            // throws, so callbacks for the released execution are ignored.
            this._execution?.Release();
            this._execution = null;

            ExecutionResultDetail detail = null;
            TaskExecutionStatus? status = null;
            try
            {
                this._log.System.TraceInfo(TASKS, "Reserving New Execution");
                this._execution = await executionFactory();
                this._log.System.TraceInfo(TASKS, "Reserved New Execution");
            }
            catch (ExecutionStoreException e)
            {
                this._log.System.Error("Communication with executor store failed: {0}", e.Message);
                // Rethrown without updating the state or finishing the session, so the caller sees
                // the store failure.
                throw;
            }
            catch (MaxRetriesReachedException e)
            {
                this._log.System.Info("Could not execute task: {0}", e.Message);
                this._log.Audit.Log(UseCase.TaskStart, message: "Max number of retries reached", resultCode: LogConstants.NO_RETRY);
                detail = this._state.Detail(DetailsTypeEnum.Information, e.Message);
                status = TaskExecutionStatus.Error;
            }
            catch (NoExecutorFoundException e)
            {
                this._log.System.Error("Could not reserve an executor for task: {0}", e.Message);
                this._log.Audit.Log(UseCase.TaskStart, message: "No slaves found to execute task", resultCode: LogConstants.NO_SLAVES_FOUND);
                detail = this._state.Detail(DetailsTypeEnum.Information, e.ShortMessage);
                status = TaskExecutionStatus.Error;
            }
            catch (AppNotExecutableException e)
            {
                this._log.System.Info("Could not reserve an executor for task: {0}", e.Message);
                this._log.Audit.Log(UseCase.TaskStart, message: e.Message, resultCode: e.ResultCode);
                detail = this._state.Detail(DetailsTypeEnum.Information, e.ShortMessage);
                status = TaskExecutionStatus.Error;
            }
            catch (Exception e)
            {
                this._log.System.Error("Could not reserve an executor for task", e);
                this._log.Audit.Log(UseCase.TaskStart, message: "Failed to find a slave to execute task", resultCode: LogConstants.UNEXPECTED_EXCEPTION_CAUGHT);
                // An unexpected exception sets Error without adding a detail.
                status = TaskExecutionStatus.Error;
            }

            // A factory that returns null without throwing still yields Error. For example, a
            // non-null execution leaves status null, so the method returns true.
            status = status ?? (this._execution == null ? TaskExecutionStatus.Error : (TaskExecutionStatus?)null);

            this._log.System.TraceInfo(TASKS, "Updating state when New Execution reserved");
            await this._state.Update("Execution reservation attempted", status, detail);
            this._log.System.TraceInfo(TASKS, "Updated state when New Execution reserved");

            return !status.HasValue;
        }

        /// <summary>
        /// Manual and Inactive aborts end the session. Any other reason, such as Undefined or
        /// Timeout, records the failure with a stop time and then retries.
        /// </summary>
        private async Task HandleExecutionFailure(TaskExecutionStatus newState, AbortReasonEnum abortReason, ExecutionResultDetail detail)
        {
            this._log.System.Debug("Handling Execution Failure");

            if (abortReason != AbortReasonEnum.Manual && abortReason != AbortReasonEnum.Inactive)
            {
                await this._state.Update("Execution failed", newState, detail, stopTime: this._clock.Now);
                await this.Retry();
            }
            else
            {
                await this.FinishSession(newState, detail);
            }
        }

        /// <summary>
        /// The retry count is the state's Retries plus one and is checked against the preconditions
        /// first. StartRetry opens a new result with a new start time. The prepare step records the
        /// execution and its abort time, taken from TimeoutTime(startTime).
        /// </summary>
        private async Task Retry()
        {
            var retries = this._state.Retries + 1;
            if (!await this.CheckPreconditions(retries))
            {
                await this.FinishSession();
                return;
            }

            this._log.System.Info("Retry");

            var startTime = this._clock.Now;

            this._log.System.Debug("Creating New Result");
            await this._state.StartRetry(startTime, retries);

            if (!await this.ReserveExecution(this._executionFactory))
            {
                await this.FinishSession();
                return;
            }

            await this.ExecuteTask(startTime, async () =>
            {
                await this._state.Update("Executing Retry", execution: this._execution, abortTime: this._execution.TimeoutTime(startTime));
            });

            // Counted after ExecuteTask returns, including when the start failed inside it and a
            // nested Retry has already run.
            this._metrics.RetryTask();
        }

        /// <summary>
        /// The precondition action signals refusal by throwing. Eligibility failures map to Error,
        /// a disabled task maps to Skipped, and max retries leaves the status null while adding a
        /// detail. Any other exception propagates without a state update.
        /// </summary>
        private async Task<bool> CheckPreconditions(int retries)
        {
            TaskExecutionStatus? status = null;
            // Definitely assigned, because every catch block sets it and the try block returns.
            ExecutionResultDetail detail;
            try
            {
                await this._checkPreconditionsAction(retries);
                return true;
            }
            catch (ExecutorEligibilityException e)
            {
                this._log.System.Warn("Scheduler can't run tasks", e);
                this._log.Audit.Log(UseCase.TaskStart, message: e.Message, resultCode: e.ResultCode);
                status = TaskExecutionStatus.Error;
                detail = this._state.Detail(DetailsTypeEnum.Information, e.ShortMessage);
            }
            catch (MaxRetriesReachedException e)
            {
                this._log.System.Info("Max retries reached", e);
                detail = this._state.Detail(DetailsTypeEnum.Information, e.Message);
            }
            catch (TaskDisabledException e)
            {
                this._log.System.Info("Task disabled", e);
                this._log.Audit.Log(UseCase.TaskStart, message: "Task disabled", resultCode: LogConstants.TASK_DISABLED);
                status = TaskExecutionStatus.Skipped;
                detail = this._state.Detail(DetailsTypeEnum.Information, e.Message);
            }

            await this._state.Update("Failed preconditions", status, detail);
            return false;
        }

        /// <summary>
        /// The state is finished even if the session was removed. If Finish throws, the exception
        /// and any flattened inner exceptions are logged and rethrown, and the removal below is
        /// skipped.
        /// </summary>
        private async Task FinishSession(TaskExecutionStatus? status = null, ExecutionResultDetail detail = null, AbortReasonEnum? abortReason = null)
        {
            this._log.System.Debug("Finishing Session");

            try
            {
                await this._state.Finish(this._clock.Now, status, detail, abortReason);
            }
            catch (Exception e)
            {
                this._log.System.Error("FinishSession threw exception during call to TaskSessionState.Finish. " + e.Message, e);
                var aggregate = e as AggregateException;
                if (aggregate != null)
                {
                    foreach (var innerException in aggregate.Flatten().InnerExceptions)
                    {
                        this._log.System.Error("FinishSession inner exception: " + innerException.Message, innerException);
                    }
                }

                throw;
            }

            if (!this._removed)
            {
                // The translated progress goes to the remove callback even when the state has no
                // status. The audit entry is only written when a status exists, with OK only for
                // Success.
                var taskSessionEndstatus = this._progressTranslator.Translate(this._state.Status);

                if (this._state.Status.HasValue)
                {
                    int resultCode = (taskSessionEndstatus == TaskSessionProgress.Success) ? LogConstants.OK : LogConstants.TASK_FINISHED_UNSUCCESSFUL;

                    this._log.Audit.Log(UseCase.TaskFinish, message: FormatHelper.With("Task finished with state {0}", this._state.Status), resultCode: resultCode);
                }
                
                // Set before the callback runs, so any reentrant FinishSession, Start or Abort
                // skips removal.
                this._removed = true;
                // The execution is released but the field keeps the reference, so
                // SupplyExecutorInfo still reports the executor in later log entries.
                this._execution?.Release();
                this._removeAction(this, taskSessionEndstatus, this._user);
            }
        }

        private string GetTaskName()
        {
            // This default is kept when the log has no task info supplier. A supplier overwrites
            // it through the out parameter.
            string taskName = "<unknown>";
            this._log.TaskInfoSupplier?.SupplyTaskInfo(out _, out taskName);
            return taskName;
        }

        private const TraceLogFacility TASKS = TraceLogFacility.Tasks;
        private readonly IClock _clock;
        private readonly ILogScope _log;
        private readonly IMetrics _metrics;
        private readonly IUserInfo _user;
        private readonly Func<int, Task> _checkPreconditionsAction;
        private readonly Func<Task<IExecution>> _executionFactory;
        private readonly Action<TaskSession, TaskSessionProgress, IUserInfo> _removeAction;
        private readonly ITaskSessionProgressTranslator _progressTranslator;
        private readonly TaskSessionState _state;
        /// <summary>
        /// The currently reserved execution. ReserveExecution replaces it and Drop clears it, and
        /// callbacks are matched against it by reference.
        /// </summary>
        private IExecution _execution;
        /// <summary>
        /// Set by Drop or FinishSession and never reset.
        /// </summary>
        private bool _removed;
    }
}
