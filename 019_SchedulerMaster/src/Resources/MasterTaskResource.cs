/*
 * Handles start and stop requests for tasks, looked up by id through the task manager. StartAsync
 * starts the task on a background thread and returns at once, and its failures are only logged.
 * Start blocks until the task has started and returns its Guid, or Guid.Empty on failure. Stop and
 * Start report an unknown id by throwing a NotFound BackendException.
 */
using System;
using System.Threading.Tasks;

using Garvovex.Sense.Common.Exceptions;
using Garvovex.Sense.ExtendedFramework.Extensions;

using Scheduler.Core.Resource;
using Scheduler.Domain.Model;
using Scheduler.Master.Task;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using ITask = Scheduler.Master.Task.ITask;

namespace Scheduler.Master.Resources
{
    public class MasterTaskResource : IMasterTaskResource
    {
        private readonly ILogScope _log;
        private readonly ITaskManager _taskManager;

        public MasterTaskResource(ILogScope logScope, ITaskManager taskManager)
        {
            _log = logScope.SubScope(GetType());
            _taskManager = taskManager;
        }

        public void StartAsync(Guid id, string userinfo)
        {
            // RestResponse is called after the inner delegate has already returned.
            // The global exception handler of the rest server will not swallow the exception.
            // Making the exception event critical.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // GetPossiblyNew can return null. No caller waits for this background work, so
                    // an unknown id is only logged and the start is dropped.
                    var task = _taskManager.GetPossiblyNew(id);
                    if (task == null)
                    {
                        _log.System.Info("Received start for unknown task(id) '{0}'", id);
                        return;
                    }
                    await task.Start(new UserInfo(userinfo));
                }
                catch (Exception e)
                {
                    // Every exception inside the background delegate is caught here, so nothing
                    // escapes the Task.Run.
                    _log.System.Info(FormatHelper.With("Failed to start task(id) '{0}': {1}", id, e.Message), e);
                }
            });
        }

        public Guid Start(Guid id, string userinfo)
        {
            // The lookup happens outside the try, so an unknown id surfaces as a NotFound
            // exception rather than as Guid.Empty.
            var task = GetPossiblyNewTask(id);
            try
            {
                // Result blocks the request thread until the start finishes. Any failure,
                // including the AggregateException that Result raises, is turned into Guid.Empty.
                return task.Start(new UserInfo(userinfo)).Result;
            }
            catch (Exception)
            {
                return Guid.Empty;
            }
        }

        public void Stop(Guid id, string userinfo)
        {
            // Only Get is used here and not GetPossiblyNew, so a stop applies only to tasks the
            // manager already holds. The returned task is not awaited.
            GetTask(id).Stop(new UserInfo(userinfo)).IgnoreException().FailOnFaulted();
        }

        private ITask GetTask(Guid id)
        {
            var task = _taskManager.Get(id);
            if (task == null)
                throw BackendException.NotFound();
            return task;
        }
        private ITask GetPossiblyNewTask(Guid id)
        {
            var task = _taskManager.GetPossiblyNew(id);
            if (task == null)
            {
                // The message is passed as a delegate that formats the missing id.
                throw BackendException.NotFound(() => FormatHelper.With("No task with id {0}", id));
            }
            return task;
        }
    }
}
