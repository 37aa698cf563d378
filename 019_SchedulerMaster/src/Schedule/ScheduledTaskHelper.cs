/*
 * Connects schedule events to tasks held by the task manager. Each call looks the event's task up
 * by id, and then either notifies the task of a schedule change or starts it. A start is reported
 * as a boolean task that completes once the start finishes, rather than as an exception.
 */
using System;
using System.Threading.Tasks;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;
using Scheduler.Domain.Model;
using Scheduler.Master.Task;
using Scheduler.Monitoring.Logging;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using ITask = Scheduler.Master.Task.ITask;

namespace Scheduler.Master.Schedule
{
    public class ScheduledTaskHelper : IScheduledTaskHelper
    {
        private readonly ILogScope _log;
        private readonly ITaskManager _taskManager;

        public ScheduledTaskHelper(ILogScope logScope, ITaskManager taskManager)
        {
            _log = logScope.SubScope(GetType());
            _taskManager = taskManager;
        }

        public void TaskScheduleUpdated(SchemaEvent schemaEvent)
        {
            ITask task = _taskManager.Get(schemaEvent.Task.ID);
            // An id the manager does not know is skipped without logging.
            task?.ScheduleChanged();
        }
        
        public Task<bool> StartTask(SchemaEvent schemaEvent, IUserInfo user)
        {
            // The returned task completes with true only when Start yields a non-empty Guid. It
            // completes with false when the task is missing or the start throws.
            var tcs = new TaskCompletionSource<bool>();
            ITask task = _taskManager.Get(schemaEvent.Task.ID);
            if (task == null)
            {
                tcs.TrySetResult(false);
                _log.System.Error("Failed to start task {0} with name {1}, not found", schemaEvent.Task.ID, schemaEvent.Task.Name);
                return tcs.Task;
            }
            _log.System.TraceInfo(TraceLogFacility.ScheduledTriggers, "Starting task {0} with name {1}", schemaEvent.Task.ID, schemaEvent.Task.Name);
            // Failures from Start are logged and become false, so callers see no exception through
            // the returned task.
            task.Start(user).Then(x => tcs.TrySetResult(x != Guid.Empty)).Catch<Exception>(ex =>
            {
                tcs.TrySetResult(false);
                _log.System.Error(FormatHelper.With("Failed to start task {0} with name {1}", schemaEvent.Task.ID, schemaEvent.Task.Name), ex);
            }).FailOnFaulted();
            return tcs.Task;
        }
    }
}
