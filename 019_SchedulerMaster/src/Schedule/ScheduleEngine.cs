/*
 * Keeps an in-memory set of schedule events and runs one background loop that sleeps until the
 * earliest event target, for at most 30 minutes, then starts the task of each event whose target
 * has passed. UpdateEvent and RemoveEvent change the set under a shared lock and signal the loop
 * so it recomputes its wait at once. Start begins the loop only if none is running. Stop only
 * clears the active flag, and the loop ends itself at its next check. Each round runs as a chain
 * of tasks, and CallScheduleEngine queues the next round before it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Schedule
{
    internal class ScheduleEngine : IScheduleEngine, IDisposable
    {
        private readonly ILogScope _log;
        private readonly Task.ITaskManager _taskManager;
        /// <summary>
        /// Whether the engine should keep scheduling. Start sets it and Stop clears it.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Whether a loop chain exists. It can stay true after Stop until the loop's next check,
        /// which keeps Start from launching a second loop.
        /// </summary>
        private bool _loopRunning;
        private readonly List<SchemaEvent> _schemas;
        /// <summary>
        /// Cached query over _schemas in ascending Target order. It is reset to null on every
        /// change so TargetSortedEvents rebuilds it.
        /// </summary>
        private IEnumerable<SchemaEvent> _schemasByAscendingTarget;
        /// <summary>
        /// Signalled on every change to wake the loop from its wait. As an auto-reset event, a
        /// signal given while nobody waits is kept until the next wait, which then returns at once.
        /// </summary>
        private readonly AutoResetEvent _checkSchemas;
        private readonly TimeSpan _defaultTimeSpan;
        private readonly TimeSpan _minimumTimeSpan;

        /// <summary>
        /// Static, so every engine instance in the process shares this one lock.
        /// </summary>
        private static readonly object _lockObject = new object();
        private bool _disposed;

        private IEnumerable<SchemaEvent> TargetSortedEvents
        {
            get
            {
                lock (_lockObject)
                {
                    var inner = _schemasByAscendingTarget;

                    if (inner == null)
                    {
                        // The query is deferred, so it sorts the live list each time it is
                        // enumerated, not when it is built here.
                        _schemasByAscendingTarget = from x in _schemas orderby x.Target select x;
                        inner = _schemasByAscendingTarget;
                    }

                    return inner;
                }
            }
        }

        public ScheduleEngine(ILogScope logScope, Task.ITaskManager taskManager)
        {
            _log = logScope.SubScope(GetType());

            _taskManager = taskManager;
            _schemas = new List<SchemaEvent>();
            _checkSchemas = new AutoResetEvent(false);
            // Longest wait between rounds. It is used when there are no events or the next target
            // is further off.
            _defaultTimeSpan = TimeSpan.FromMinutes(30);
            // Zero, the wait used when the next target has passed or cannot be read.
            _minimumTimeSpan = TimeSpan.FromMilliseconds(0);
        }

        /// <summary>
        /// Activates the engine
        /// </summary>
        public void Start()
        {
            lock (_lockObject)
            {
                if (_active)
                {
                    return;
                }
                _active = true;

                // A loop left from before a Stop that is still waiting carries on instead.
                if (_loopRunning)
                {
                    return;
                }
                _loopRunning = true;
            }

            // Called outside the lock. Only the caller that set _loopRunning reaches this line, so
            // one loop exists at a time.
            SchemaHandling();
        }

        /// <summary>
        /// Deactivates the engine
        /// </summary>
        public void Stop()
        {
            lock (_lockObject)
            {
                // The running loop is not interrupted; it ends after its current wait and
                // dispatch, when it reads _active as false; if Start has run again by then, it
                // carries on instead.
                _active = false;
            }
        }

        public void UpdateEvent(SchemaEvent schemaEvent)
        {
            lock (_lockObject)
            {
                _log.System.Info("Updating SchemaEvent {0} with Id {1}", schemaEvent.Info.Name, schemaEvent.Info.ID);

                // SchemaEvent.Equals compares IDs, so Remove drops the stored instance with this
                // ID and the new instance replaces it.
                if (_schemas.Exists(s => s.Info.ID == schemaEvent.Info.ID))
                {
                    _schemas.Remove(schemaEvent);
                }
                _schemas.Add(schemaEvent);
                _schemasByAscendingTarget = null;
            }

            _checkSchemas.Set();
        }

        public void RemoveMissingEvents(List<Domain.Model.SchemaEvent> eventInfos)
        {
            lock (_lockObject)
            {
                // ToDictionary throws if the repository list holds two events with the same ID.
                var eventIndex = eventInfos.ToDictionary(x => x.ID);
                // ToList snapshots the matches first, because RemoveEvent changes _schemas while
                // they are iterated.
                foreach (var schedulerEvent in _schemas.Where(x => !eventIndex.ContainsKey(x.Info.ID)).ToList())
                {
                    RemoveEvent(schedulerEvent);
                }
            }
        }

        private void RemoveEvents(List<SchemaEvent> schedulerEvents)
        {
            lock (_lockObject)
            {
                // The lock is reentrant, so the same thread takes the nested lock inside
                // RemoveEvent without blocking.
                schedulerEvents.ForEach(RemoveEvent);
            }
        }

        public void RemoveEvent(Guid eventId)
        {
            lock (_lockObject)
            {
                (from x in _schemas
                 select x into y
                 where y.Info.ID == eventId
                 select y).ToList().ForEach(RemoveEvent);
            }
        }

        public void RemoveEvent(SchemaEvent schemaEvent)
        {
            _log.System.Info("Removing SchemaEvent {0} with Id {1}", schemaEvent.Info.Name, schemaEvent.Info.ID);

            // The task is told its schedule changed before the existence check, so it is notified
            // even if the event was already gone.
            _taskManager.Get(schemaEvent.Task.ID)?.ScheduleChanged();

            lock (_lockObject)
            {
                if (!_schemas.Exists(s => s.Info.ID == schemaEvent.Info.ID))
                {
                    return;
                }
                _schemas.Remove(schemaEvent);
                _schemasByAscendingTarget = null;
            }

            // Wakes the loop so its wait is recomputed without the removed event.
            _checkSchemas.Set();
        }

        private void SchemaHandling()
        {
            // Each round waits on a worker, dispatches due events, then schedules the next round
            // from CallScheduleEngine. A failed wait is logged and ends the loop; a failed
            // dispatch is logged and the next round, already queued, goes on.
            var passedSchemas = TaskUtil.RunShort<List<SchemaEvent>>(() => GetPassedSchemas());
            passedSchemas.Then(schemas => CallScheduleEngine(schemas))
                .Catch<Exception>(ex =>
                {
                    // Only a failed wait clears _loopRunning, which lets a later Start launch a
                    // new loop. A failed dispatch has already queued the next round.
                    if (passedSchemas.IsFaulted)
                    {
                        lock (_lockObject)
                        {
                            _loopRunning = false;
                        }
                    }
                    _log.System.Error("ScheduleEngine failed!", ex);
                }).FailOnFaulted();
        }

        private System.Threading.Tasks.Task CallScheduleEngine(List<SchemaEvent> schemaEvents)
        {
            var completionSource = new TaskCompletionSource<object>();

            try
            {
                if (schemaEvents.Count > 0)
                {
                    var invalidSchemas = new List<SchemaEvent>();

                    // Expired events are only collected inside this loop. They are removed
                    // together afterwards under one lock.
                    schemaEvents.ForEach(schema =>
                    {
                        if (schema.HasExpired())
                        {
                            _log.System.Warn("Schema for Task with id: {0} invalid (and removed from Scheduling)", schema.Task.ID);
                            invalidSchemas.Add(schema);
                            return;
                        }

                        // Started without awaiting. TryStartTaskAsync advances the event's Target,
                        // so the same event is not found passed again in the next round.
                        schema.TryStartTaskAsync(UserInfo.SchedulerUser).FailOnFaulted();
                    });

                    RemoveEvents(invalidSchemas);
                }

                completionSource.TrySetResult(null);
            }
            catch (Exception ex)
            {
                completionSource.TrySetException(ex);
            }

            // _active is read and _loopRunning cleared in one locked step. A Start that slips in
            // after Stop therefore either sees the loop still running and leaves it, or sees it
            // ended and starts a new one.
            bool active;
            lock (_lockObject)
            {
                active = _active;
                if (!active)
                {
                    _loopRunning = false;
                }
            }

            if (active)
            {
                // The next round is queued before this round's task is returned, whatever the
                // dispatch outcome.
                SchemaHandling();
            }

            return completionSource.Task;
        }

        private List<SchemaEvent> GetPassedSchemas()
        {
            // Returns when the timeout passes or when UpdateEvent or RemoveEvent signal. The
            // result is ignored, so both cases go on to the check.
            _checkSchemas.WaitOne(MaxWaitTime());

            // Taken after the wait. An event counts as passed only when now is strictly later than
            // its Target.
            var threshold = Garvovex.Sense.Common.SystemTime.Now;
            lock (_lockObject)
            {
                return _schemas.FindAll(schema => threshold > schema.Target);
            }
        }

        private TimeSpan MaxWaitTime()
        {
            // Example: an earliest Target 5 minutes ahead gives a 5-minute wait, one 2 hours ahead
            // is capped to 30 minutes, and a past Target gives zero.
            if (_schemas.Count <= 0)
            {
                return _defaultTimeSpan;
            }

            TimeSpan waitTime;
            try
            {
                waitTime = TargetSortedEvents.First().Target - Garvovex.Sense.Common.SystemTime.Now;

                if (waitTime.Ticks < 0)
                {
                    waitTime = _minimumTimeSpan;
                }
            }
            catch
            {
                // Any failure here, such as First on a list emptied meanwhile, yields a zero wait,
                // so the next round runs at once.
                waitTime = _minimumTimeSpan;
            }

            return _defaultTimeSpan < waitTime ? _defaultTimeSpan : waitTime;
        }

        public bool LastEventDateComparison(SchemaEvent schemaEvent, Guid comparedTo)
        {
            // Returns false when no stored event has the ID comparedTo. Otherwise it returns true
            // only if start date, increment and filter descriptions all match.
            var secondEvent = _schemas.Find(e => e.Info.ID == comparedTo);
            if (secondEvent == null)
            {
                return false;
            }

            return secondEvent.Info.StartDate == schemaEvent.Info.StartDate &&
                   secondEvent.Info.IncrementDescription == schemaEvent.Info.IncrementDescription &&
                   secondEvent.Info.SchemaFilterDescription == schemaEvent.Info.SchemaFilterDescription;
        }

        /// <summary>
        /// Destroys the handler
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Take action on Dispose
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (_disposed && !disposing)
            {
                return;
            }

            if (_checkSchemas != null)
            {
                _checkSchemas.Dispose();
            }

            _disposed = true;
        }
    }
}
