/*
 * Reads and writes scheduler tasks, their execution results and sessions, schedule events and file
 * references through a repository client, on behalf of the scheduler master. Every public method
 * passes a lambda to one of the private Access helpers. Those helpers run it through the shared
 * repository accessor with the stored exception handler and cancellation token. The generic
 * helpers rethrow any failure as a TaskStoreException. The next-execution lookup combines the
 * repository's schema events with a time-zone-aware expiry filter to pick the time a task should
 * run next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NodaTime.TimeZones;
using Garvovex.Sense.Common.Configuration;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.IO;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Core;
using Scheduler.Domain.Model;
using Scheduler.Master.Info;
using Scheduler.Master.Schedule;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Task
{
    using Task = System.Threading.Tasks.Task;
    using SchemaEvent = Scheduler.Domain.Model.SchemaEvent;

    public class TaskStore : ITaskStore
    {
        /// <summary>
        /// Accessor configured once in the constructor with this store's log scope and the timeout
        /// setting; every repository call goes through it.
        /// </summary>
        private readonly IRepositoryAccessor _repositoryAccessor;
        private readonly ISystemFolderInformation _systemFolderInformation;
        private readonly ILogScope _log;
        /// <summary>
        /// Handed to each repository access call; how it is invoked is decided by the accessor.
        /// </summary>
        private readonly Action<Exception> _exceptionHandler;
        /// <summary>
        /// Token passed to the accessor on every call and to most client calls, so cancelling it
        /// stops pending repository work.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        public TaskStore(ISystemFolderInformation systemFolderInformation, ILogScope logScope, IRepositoryAccessor repositoryAccessor,
            Action<Exception> exceptionHandler, CancellationToken cancellationToken, INodeConfig nodeConfig)
        {
            // The sub-scope is created first because the accessor below is bound to it.
            _log = logScope.SubScope(GetType());
            // The timeout mechanism is on unless the node's app config sets
            // DisableRepositoryAccessTimeoutMechanism, so the default path keeps timeouts.
            _repositoryAccessor = repositoryAccessor.With(_log, !nodeConfig.AppConfig.DisableRepositoryAccessTimeoutMechanism.Value);
            _systemFolderInformation = systemFolderInformation;
            _exceptionHandler = exceptionHandler;
            _cancellationToken = cancellationToken;
        }

        public Task<List<Domain.Model.Task>> LoadAllTasks()
        {
            // Loading every task can take long, so this goes through the accessor variant built
            // with the timeout flag set to false.
            return AccessWithoutTimeout(c => c.GetMany<Domain.Model.Task>(cancellationToken: _cancellationToken));
        }

        public async Task<Domain.Model.ITask> LoadTask(Guid id)
        {
            return await Access(c => c.GetTask(id, _cancellationToken));
        }

        public async Task<TaskInfo> LoadTaskInfo(Guid id, TaskTypeEnum type)
        {
            // At most one of these three is filled, chosen by type; any other type value leaves
            // all three null for TaskInfo.Create.
            ReloadTask reloadTask = null;
            ExternalProgramTask externalProgramTask = null;
            UserSyncTask userSyncTask = null;

            if (type == TaskTypeEnum.Reload)
            {
                reloadTask = await Access(async c => await c.Get<Domain.Model.ReloadTask>(id, _cancellationToken));
            }
            else if (type == TaskTypeEnum.ExternalProgram)
            {
                externalProgramTask = await Access(c => c.Get<Domain.Model.ExternalProgramTask>(id, _cancellationToken));
            }
            else if (type == TaskTypeEnum.UserSync)
            {
                userSyncTask = await Access(c => c.Get<Domain.Model.UserSyncTask>(id));
            }

            return TaskInfo.Create(reloadTask, externalProgramTask, userSyncTask);
        }

        public async Task UpdateTaskOperational(TaskInfo taskInfo)
        {
            // Only the first non-null Operational is written, checked in the order reload,
            // external program, user sync, so a TaskInfo carrying several writes just one.
            if (taskInfo.ReloadTask?.Operational != null)
            {
                await Access(c => c.Put(taskInfo.ReloadTask.Operational, _cancellationToken));
                return;
            }

            if (taskInfo.ExternalProgramTask?.Operational != null)
            {
                await Access(c => c.Put(taskInfo.ExternalProgramTask.Operational, _cancellationToken));
                return;
            }

            if (taskInfo.UserSyncTask?.Operational != null)
            {
                await Access(c => c.Put(taskInfo.UserSyncTask.Operational, _cancellationToken));
            }
        }

        public async Task<ExecutionResult> LoadExecutionResult(Guid id)
        {
            _log.System.Debug(FormatHelper.With("Loading execution result {0}", id));
            return await Access(c => c.Get<ExecutionResult>(id, _cancellationToken));
        }

        public async Task<ExecutionResult> StoreExecutionResult(ExecutionResult executionResult)
        {
            var result = await Access(c => c.Post(executionResult, _cancellationToken));
            _log.System.Debug(FormatHelper.With("Storing execution result {0}", result.ID));
            return result;
        }

        public async Task<ExecutionResultDetail> StoreExecutionResultDetail(ExecutionResultDetail detail)
        {
            var result = await Access(c => c.Post(detail, _cancellationToken));
            _log.System.Debug(FormatHelper.With("Storing execution result detail {0}", result.ID));
            return result;
        }

        public async Task DeleteExecutionResult(ExecutionResult executionResult)
        {
            // An empty ID marks a result that was never stored, so it is skipped without any
            // repository call.
            if (executionResult.ID != Guid.Empty)
            {
                _log.System.Debug(FormatHelper.With("Deleting execution result {0}", executionResult.ID));
                await Access(c => c.Delete<ExecutionResult>(executionResult.ID, _cancellationToken));
            }
        }

        public async Task UpdateExecutionResult(ExecutionResult executionResult)
        {
            // Same guard as delete: a result without an ID is never Put.
            if (executionResult.ID != Guid.Empty)
            {
                _log.System.Debug(FormatHelper.With("Updating execution result {0}", executionResult.ID));
                await Access(c => c.Put(executionResult, _cancellationToken));
            }
        }

        public Task<List<ExecutionSession>> LoadAllExecutionSessions()
        {
            // This overload waits on the accessor's Task directly, so a failure is not wrapped in
            // TaskStoreException.
            return Access(c => c.GetMany<ExecutionSession>());
        }

        public async Task<ExecutionSession> LoadExecutionSessionForTask(Guid taskId)
        {
            // The same task ID fills all three placeholders, so a session matches whichever of its
            // task references points at the task.
            var filter = FormatHelper.With("ReloadTask.ID eq {0} OR UserSyncTask.ID eq {0} OR ExternalProgramTask.ID eq {0}", taskId);
            var executionSessions = await Access(c => c.GetMany<ExecutionSession>(filter, true, _cancellationToken));
            // Returns the first matching session, or null when the list is empty or the call
            // returned null.
            return executionSessions?.FirstOrDefault(x => true);
        }

        public async Task<ExecutionSession> StoreExecutionSession(ExecutionSession executionSession)
        {
            var result = await Access(c => c.Post(executionSession, _cancellationToken));
            _log.System.Debug(FormatHelper.With("Storing execution result {0}", result.ID));
            return result;
        }

        public async Task UpdateExecutionSession(ExecutionSession executionSession)
        {
            // Sessions without an ID were never stored and are ignored.
            if (executionSession.ID != Guid.Empty)
            {
                _log.System.Debug(FormatHelper.With("Updating execution session {0}", executionSession.ID));
                await Access(c => c.Put(executionSession, _cancellationToken));
            }
        }

        public async Task DeleteExecutionSession(ExecutionSession executionSession)
        {
            if (executionSession.ID != Guid.Empty)
            {
                _log.System.Debug(FormatHelper.With("Deleting execution session {0}", executionSession.ID));
                await Access(c => c.Delete<ExecutionSession>(executionSession.ID, _cancellationToken));
            }
        }

        /// <summary>
        /// Returns the lowest Next Execution of the schedules of the given task.
        /// If there are no schedules (e.g. because they are not enabled), SQLMinValue is returned
        /// </summary>
        public async Task<DateTime> LoadNextTaskExecutionTime(Domain.Model.ITask task)
        {
            // Disabled tasks skip the repository query entirely and report no next execution.
            if (!task.Enabled)
            {
                return DateTimeUtilities.SQLMinValue;
            }

            List<SchemaEvent> schemaEvents;

            try
            {
                // The filter field depends on the task type, because a schema event references its
                // task through a type-specific property.
                switch (task.TaskType)
                {
                    case TaskTypeEnum.Reload:
                        schemaEvents = await Access(c => c.GetMany<SchemaEvent>("ReloadTask.ID eq " + task.ID, true, _cancellationToken));
                        break;
                    case TaskTypeEnum.ExternalProgram:
                        schemaEvents =
                            await Access(c => c.GetMany<SchemaEvent>("ExternalProgramTask.ID eq " + task.ID, true, _cancellationToken));
                        break;
                    case TaskTypeEnum.UserSync:
                        schemaEvents =
                            await Access(c => c.GetMany<SchemaEvent>("UserSyncTask.ID eq " + task.ID, true, _cancellationToken));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(string.Format(CultureInfo.InvariantCulture,
                            "TaskType {0} not supported for SetLowestNextExecutionForTask", task.TaskType));
                }
            }
            catch (Exception exc)
            {
                // The failure is logged with task ID and type and then rethrown unchanged, so
                // callers still see the TaskStoreException or the argument exception.
                _log.System.Error(string.Format(CultureInfo.InvariantCulture,
                    "Failed to get SchemaEvents for Task {0} of Type {1}", task.ID, task.TaskType), exc);
                throw;
            }

            // No schedules at all yields the same sentinel as a disabled task.
            if (schemaEvents.Count <= 0)
            {
                return DateTimeUtilities.SQLMinValue;
            }

            // Keeps only events whose next run is before their own expiry, sorted ascending so the
            // earliest time comes first.
            var dateTimes = schemaEvents
                .Where(FilterSchemaEvent)
                .OrderBy(x => x.Operational.NextExecution)
                .Select(y => y.Operational.NextExecution)
                .ToArray();

            // Example: filtered times [Min, 10:00, 12:00] give 10:00; [Min] alone gives Min
            // through the one-element branch; [Min, Min] or an empty array leave Min.
            var retVal = DateTimeUtilities.SQLMinValue;
            if (dateTimes.Length == 1)
            {
                retVal = dateTimes[0];
            }

            // Skips leading SQLMinValue entries, which sort first, so an event with no real next
            // run does not hide a later real one.
            if (dateTimes.Any(x => x != DateTimeUtilities.SQLMinValue))
            {
                retVal = dateTimes.First(x => x != DateTimeUtilities.SQLMinValue);
            }

            return retVal;
        }

        public async Task<string> LoadFileReferencePath(Guid fileReferenceId)
        {
            var fileReference = await LoadFileReference(fileReferenceId);
            // GetFileName keeps only the last path segment, so the result is the file name from
            // Location, not a full path under the repository folder.
            return Path.GetFileName(Path.Combine(_systemFolderInformation.GetRepositoryFolder(), fileReference.Location));
        }

        private Task<FileReference> LoadFileReference(Guid fileReferenceId)
        {
            return Access(c => c.Get<FileReference>(fileReferenceId, _cancellationToken));
        }

        /// <summary>
        /// Predicate for the next-execution lookup: true only when NextExecution is earlier than
        /// ExpirationDate converted to UTC in the event's own time zone.
        /// </summary>
        private static bool FilterSchemaEvent(Domain.Model.SchemaEvent schemaEvent)
        {
            try
            {
                return schemaEvent.Operational.NextExecution <
                       ScheduleHelper.ZoneIntoUtc(schemaEvent, LocalDateTime.FromDateTime(schemaEvent.ExpirationDate));
            }
            catch (DateTimeZoneNotFoundException)
            {
                // An event whose time zone cannot be resolved is treated as expired and dropped,
                // rather than failing the whole lookup.
                return false;
            }
        }

        private async Task<T> AccessWithoutTimeout<T>(Func<IRepositoryClient, Task<T>> operation)
        {
            try
            {
                // Builds a one-off accessor from the configured one with the timeout flag false,
                // leaving the shared accessor's setting untouched.
                return await _repositoryAccessor.With(_log, false).Access(operation, _exceptionHandler, _cancellationToken);
            }
            catch (Exception exc)
            {
                // Any failure, including cancellation, reaches callers as TaskStoreException with
                // the original as inner exception.
                throw new TaskStoreException("Failed while accessing task store.", exc);
            }
        }

        private async Task<T> Access<T>(Func<IRepositoryClient, Task<T>> operation)
        {
            try
            {
                // Uses the shared accessor, so the constructor's timeout setting applies.
                return await _repositoryAccessor.Access(operation, _exceptionHandler, _cancellationToken);
            }
            catch (Exception exc)
            {
                throw new TaskStoreException("Failed while accessing task store.", exc);
            }
        }

        /// <summary>
        /// Adapter for operations with no result: it wraps them to return a null object so the
        /// generic accessor can run them.
        /// </summary>
        private Task Access(Func<IRepositoryClient, Task> operation)
        {
            return _repositoryAccessor.Access(async c =>
            {
                await operation(c);
                // The null value is discarded by this overload.
                return (object) null;
            }, _exceptionHandler, _cancellationToken);
        }
    }
}
