/*
 * Loads schedule events from the repository into the schedule engine and keeps the engine in step
 * with later trigger notifications. Activate loads every event and then starts the engine, while
 * Refresh only reloads. Deactivate and Shutdown both just stop the engine. Each loaded event is
 * wrapped in a SchemaEvent and initiated to compute its first target. It is then passed to the
 * engine, which replaces any stored event with the same ID.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Schedule
{
    public class ScheduleManager : IScheduleManager
    {
        private readonly Task.ITaskManager _taskManager;

        #region Fields and Properties

        private readonly ILogScope _log;
        private readonly IScheduledTaskHelper _scheduledTaskHelper;
        private readonly IScheduleEngine _scheduleEngine;

        private readonly IRepositoryClient _repositoryClient;

        #endregion

        #region Construction and Destruction

        public ScheduleManager(ILogScope log, IScheduledTaskHelper scheduledTaskHelper, IScheduleEngine scheduleEngine, IRepositoryClient repositoryClient, Task.ITaskManager taskManager)
        {
            _log = log.SubScope(GetType());
            _scheduledTaskHelper = scheduledTaskHelper;
            _scheduleEngine = scheduleEngine;
            _repositoryClient = repositoryClient.With(_log);
            _taskManager = taskManager;
        }

        #endregion

        #region IPublicActions Members

        public void Activate(CancellationToken? cancellation = null)
        {
            // Loading comes first, so the engine's first round already sees the full event set. An
            // exception from Load stops Activate before Start is reached.
            Load(cancellation);

            TaskUtil.CancelIfRequested(cancellation, "Event loading cancelled.");

            _scheduleEngine.Start();
        }

        public void Deactivate()
        {
            _scheduleEngine.Stop();
        }

        public void Shutdown()
        {
            _scheduleEngine.Stop();
        }

        public void Refresh(CancellationToken? cancellation = null)
        {
            Load(cancellation);
        }

        private void Load(CancellationToken? cancellation = null)
        {
            var sw = new Stopwatch();
            _log.System.Info("Start initializing all events");
            sw.Start();
            try
            {
                // Blocks on the repository call. This list only serves to find removed events and
                // the IDs to load, because each event is fetched again below.
                var repositoryEvents = _repositoryClient.GetMany<Domain.Model.SchemaEvent>(null, false, cancellation).Result;
                // Events no longer in the repository are dropped before the others are updated.
                _scheduleEngine.RemoveMissingEvents(repositoryEvents);

                var options = new ParallelOptions()
                {
                    CancellationToken = cancellation ?? CancellationToken.None,
                    MaxDegreeOfParallelism = 100
                };
                // Up to 100 events are fetched and initiated at once. UpdateEvent takes the
                // engine's lock, so the concurrent adds are serialised there.
                Parallel.ForEach(repositoryEvents, options, repoEvent =>
                {
                    try
                    {
                        cancellation?.ThrowIfCancellationRequested();
                        // Null when the event was deleted between the list call and this fetch,
                        // and it is then skipped.
                        var schemaEvent = LoadSchemaEvent(repoEvent.ID, cancellation);
                        if (schemaEvent == null)
                        {
                            return;
                        }

                        schemaEvent.Initiate();
                        _scheduleEngine.UpdateEvent(schemaEvent);
                    }
                    catch (OperationCanceledException)
                    {
                        _log.System.Info("Activation cancelled, will not load more events.");
                        // Rethrown so Parallel.ForEach stops handing out further events.
                        throw;
                    }
                });
            }
            catch (ThreadAbortException tae)
            {
                _log.System.Error("Initialize all events aborted", tae);
                throw;
            }
            catch (OperationCanceledException ote)
            {
                _log.System.Info("Event loading cancelled.", ote);
                throw;
            }
            catch (AggregateException ae)
            {
                // Exceptions thrown in the parallel body arrive wrapped together here. Each one is
                // logged on its own before the whole is rethrown.
                _log.System.Error("Unexpected exception(s) occurred when initializing all events");
                foreach (var e in ae.Flatten().InnerExceptions)
                {
                    _log.System.Error($"{e}");
                }
                throw;
            }
            catch (Exception e)
            {
                _log.System.Error("Unexpected exception occured when initializing all event", e);
                throw;
            }

            sw.Stop();
            _log.System.Info("All events initialized");
            _log.System.Debug("Initialized all events in {0} ms", sw.ElapsedMilliseconds);

            // Reached only on success, since every catch rethrows. Every task is then told its
            // schedule may have changed.
            foreach (var task in _taskManager.GetAll())
            {
                task.ScheduleChanged();
            }
        }

        #endregion

        #region Repository access

        public void TriggerAdded(Guid triggerId)
        {
            // A trigger missing from the repository is treated as deleted, so the engine drops any
            // stored copy.
            var scheduleEvent = LoadSchemaEvent(triggerId, null);
            if (scheduleEvent == null)
            {
                TriggerDeleted(triggerId);
                return;
            }

            InitSchemaEvent(scheduleEvent);
        }

        public void TriggerChanged(Guid triggerId)
        {
            // Takes the same path as an add, because UpdateEvent replaces the stored event with
            // the same ID.
            TriggerAdded(triggerId);
        }

        public void TriggerDeleted(Guid triggerId)
        {
            _scheduleEngine.RemoveEvent(triggerId);
        }

        private SchemaEvent LoadSchemaEvent(Guid eventId, CancellationToken? cancellation)
        {
            var schemaEvent = _repositoryClient.Get<Domain.Model.SchemaEvent>(eventId, cancellation).Result;

            // The SchemaEvent constructor throws if the event has no filter descriptions, so an
            // exception can come from here as well as from the fetch.
            return schemaEvent != null ? new SchemaEvent(_log, _scheduledTaskHelper, _repositoryClient, schemaEvent, DateTimeFormatInfo.CurrentInfo) : null;
        }

        private void InitSchemaEvent(SchemaEvent scheduleEvent)
        {
            scheduleEvent.Initiate();
            _scheduleEngine.UpdateEvent(scheduleEvent);
        }

        #endregion
    }
}
