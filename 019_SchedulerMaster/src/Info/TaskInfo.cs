/*
 * Wraps the three task kinds a session can carry (reload, external program and user sync) behind
 * one TaskInfo, choosing among them in that order. IsTerminal tells final execution statuses apart
 * from the rest. Task, App, LastExecutionResult and NextExecutionTime read from the first non-null
 * task. UpdateOperational writes to the first task that has operational data. The timeout and app
 * helpers fill in defaults.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Master.Info
{
    public static class TaskInfoExtensions
    {
        public static bool IsTerminal(this TaskExecutionStatus status)
        {
            return status == TaskExecutionStatus.FinishedFail ||
                   status == TaskExecutionStatus.Skipped ||
                   status == TaskExecutionStatus.FinishedFail ||
                   status == TaskExecutionStatus.Reset ||
                   status == TaskExecutionStatus.Aborted ||
                   status == TaskExecutionStatus.FinishedSuccess ||
                   status == TaskExecutionStatus.Error;
        }
    }

    public class TaskInfo : IAppInfoSupplier
    {
        public static Guid SessionTaskId(ExecutionSession session)
        {
            // Uses the same precedence as TaskInfo.Task; Guid.Empty when the session holds none of
            // the three.
            return 
                session.ReloadTask?.ID ??
                session.ExternalProgramTask?.ID ??
                session.UserSyncTask?.ID ?? 
                Guid.Empty;
        }

        public static TaskInfo Create(ReloadTask reloadTask, ExternalProgramTask externalProgramTask, UserSyncTask userSyncTask)
        {
            // Null when all three tasks are null, so any TaskInfo from here has a Task for Id and
            // Name to read.
            return reloadTask != null || externalProgramTask != null || userSyncTask != null ?
                new TaskInfo(reloadTask, externalProgramTask, userSyncTask) :
                null;
        }

        public TaskInfo(ReloadTask reloadTask, ExternalProgramTask externalProgramTask, UserSyncTask userSyncTask)
        {
            ReloadTask = reloadTask;
            ExternalProgramTask = externalProgramTask;
            UserSyncTask = userSyncTask;
        }
 
        /// <summary>
        /// Id and Name read through Task, so they need at least one of the three tasks to be set.
        /// </summary>
        public Guid Id => Task.ID;
        public string Name => Task.Name;

        /// <summary>
        /// Uses the same precedence as SessionTaskId. The casts make the ?? chain operate on ITask.
        /// </summary>
        public ITask Task => (ITask) ReloadTask ?? (ITask) ExternalProgramTask ?? UserSyncTask;
        public ReloadTask ReloadTask { get; }
        public ExternalProgramTask ExternalProgramTask { get; }
        public UserSyncTask UserSyncTask { get; }
        /// <summary>
        /// Only reload tasks carry an App; for the other kinds this is null, and SupplyAppInfo then
        /// reports Guid.Empty and a null name.
        /// </summary>
        public App App => ReloadTask?.App;
        /// <summary>
        /// Whole minutes from the task's session timeout, raised to one minute when zero or
        /// negative: 0 gives 1 minute, 45 gives 45.
        /// </summary>
        public TimeSpan ExecutionTimeout => TimeSpan.FromMinutes(Task.TaskSessionTimeout <= 0 ? 1 : Task.TaskSessionTimeout);

        /// <summary>
        /// The branch is chosen by which task exists, not by whether it has operational data, so a
        /// reload task without Operational yields null.
        /// </summary>
        public ExecutionResult LastExecutionResult =>
            ReloadTask != null 
                ? ReloadTask.Operational?.LastExecutionResult
                : ExternalProgramTask != null 
                    ? ExternalProgramTask.Operational?.LastExecutionResult
                    : UserSyncTask?.Operational?.LastExecutionResult;

        /// <summary>
        /// Same selection as LastExecutionResult; a missing value becomes
        /// DateTimeUtilities.SQLMinValue instead of null.
        /// </summary>
        public DateTime NextExecutionTime =>
            (ReloadTask != null
                ? ReloadTask.Operational?.NextExecution
                : ExternalProgramTask != null
                    ? ExternalProgramTask.Operational?.NextExecution
                    : UserSyncTask?.Operational?.NextExecution)
            ?? DateTimeUtilities.SQLMinValue;

        public void SupplyAppInfo(out Guid appId, out string appName)
        {
            appId = App?.ID ?? Guid.Empty;
            appName = App?.Name;
        }

        /// <summary>
        /// Null arguments keep the stored values, so callers can update one field alone. The target
        /// is the first task whose Operational is set, which can differ from the task the getters
        /// read. Nothing happens if no task has operational data.
        /// </summary>
        public void UpdateOperational(ExecutionResult latestResult = null, DateTime? nextExecutionTime = null)
        {
            if (ReloadTask?.Operational != null)
            {
                var operational = ReloadTask.Operational;
                operational.LastExecutionResult = latestResult ?? operational.LastExecutionResult;
                operational.NextExecution = nextExecutionTime ?? operational.NextExecution;
            }
            else if (ExternalProgramTask?.Operational != null)
            {
                var operational = ExternalProgramTask.Operational;
                operational.LastExecutionResult = latestResult ?? operational.LastExecutionResult;
                operational.NextExecution = nextExecutionTime ?? operational.NextExecution;
            }
            else if (UserSyncTask?.Operational != null)
            {
                var operational = UserSyncTask.Operational;
                operational.LastExecutionResult = latestResult ?? operational.LastExecutionResult;
                operational.NextExecution = nextExecutionTime ?? operational.NextExecution;
            }
        }
    }
}
