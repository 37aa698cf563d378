/*
 * Runs the work for one entity one event at a time. Each event is queued on a SequenceTaskExecutor
 * with its arrival time. When it runs, it reloads the entity if it was marked updated and then
 * runs its action. If the action fails, Reset reloads with reset=true until that succeeds, the
 * entity is gone or the processor stops, and the action is then retried with retry=true. A
 * cancelled token is the stopped state. Delete and Shutdown each queue a final event that gets
 * past that state and releases the token source.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Monitoring.Logging;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

namespace Scheduler.Master.Util
{
    using Task = System.Threading.Tasks.Task;

    /// <summary>
    /// Processes events for entities in master.
    /// Prevents concurrent processing of events and primarily does three things.
    /// First off all it will load a possibly updated entity, from a provided input function,
    /// before processing every event, if marked as updated.
    /// If no updated is triggered no other reload from repository is done and the provided action will
    /// get the result from the last repository retrieval.
    /// Second, if an exception occurs, it will trigger a reload
    /// until its succeeding and call the provide action with that result.
    /// Deletion is handled by the optional deletedAction for the first already scheduled event.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class EntityEventProcessor
    {
        private const TraceLogFacility ENTITY_EVENTS = TraceLogFacility.EntityEvents;
        /// <summary>
        /// Wait between reload attempts in Reset when the constructor is given no interval.
        /// </summary>
        private static readonly TimeSpan DefaultResetRetryInterval = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Pause after the load function reports the entity missing, before the processor deletes
        /// itself.
        /// </summary>
        private static readonly TimeSpan DeletedSleepDuration = TimeSpan.FromSeconds(10);
        private readonly IClock _clock;
        private readonly ILogScope _log;
        /// <summary>
        /// Receives the reset flag and returns whether the entity still exists; false leads to
        /// deletion.
        /// </summary>
        private readonly Func<bool, Task<bool>> _loadEntityFunc;
        /// <summary>
        /// Deleted action used when a reload finds the entity missing; Delete callers pass their
        /// own.
        /// </summary>
        private readonly Func<bool, Task> _defaultDeletedAction;
        private readonly TimeSpan _resetRetryInterval;
        private readonly SequenceTaskExecutor _sequenceTaskExecutor;
        /// <summary>
        /// Cancellation of this source is the processor's stopped state, read through IsStopped;
        /// Release disposes it.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Guards the flags below and the stopped checks in AddEvent, Delete, Shutdown and
        /// ExecuteEvent.
        /// </summary>
        private readonly object _statusLock = new object();
        /// <summary>
        /// Set by AddEvent with checkUpdated and cleared by the next LoadUpdatedEntity, so several
        /// marks before one event cause a single reload.
        /// </summary>
        private bool _entityUpdated;
        private bool _deleted;
        private bool _shutdown;
        /// <summary>
        /// Set once by Release. After that, Stop no longer cancels the disposed source and Shutdown
        /// returns at once.
        /// </summary>
        private bool _released;

        public EntityEventProcessor(IClock clock, ILogScope log, Func<bool, Task<bool>> loadEntityFunc, Func<bool, Task> defaultDeletedAction, TimeSpan? resetRetryInterval)
        {
            _clock = clock;
            _log = log.SubScope(GetType());
            _loadEntityFunc = loadEntityFunc;
            _defaultDeletedAction = defaultDeletedAction;
            _resetRetryInterval = resetRetryInterval ?? DefaultResetRetryInterval;
            _sequenceTaskExecutor = new SequenceTaskExecutor();
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public int Count => _sequenceTaskExecutor.Count;

        public CancellationToken CancellationToken => _cancellationTokenSource.Token;

        /// <summary>
        /// Logs the failure. Only after Shutdown has been requested does it also stop the
        /// processor. This is what ends a Reset retry loop that would otherwise keep waiting and
        /// retrying during shutdown.
        /// </summary>
        public void HandleFailure(Exception ex)
        {
            _log.System.Error("Operation failed: {0}", ex);
            _log.System.TraceInfo(ENTITY_EVENTS, "Event operation failed, stopped={0}, count={1}: {2}", IsStopped, Count, ex);

            lock (_statusLock)
            {
                if (_shutdown)
                {
                    Stop();
                }
            }
        }

        /// <summary>
        /// Queues an event, or returns an already cancelled task if the processor is stopped. With
        /// checkUpdated the entity is marked updated before queuing, so this event, or one queued
        /// ahead of it, reloads the entity before its action runs. A null eventAction only reloads
        /// if needed and yields default(T).
        /// </summary>
        public Task<T> AddEvent<T>(string label, Func<bool, Task<T>> eventAction = null, bool checkUpdated = false)
        {
            lock (_statusLock)
            {
                _log.System.TraceInfo(ENTITY_EVENTS, "Adding event: {0}, stopped={1}, checkupdated={2}, count={3}", label, IsStopped, checkUpdated, Count);

                if (IsStopped)
                {
                    _log.System.TraceInfo(ENTITY_EVENTS, "Adding event when stopped: {0}, stopped={1}, checkupdated={2}, count={3}", label, IsStopped, checkUpdated, Count);
                    return TaskHelper.Cancelled<T>();
                }
            }

            if (checkUpdated) MarkEntityUpdated();

            return _sequenceTaskExecutor.Execute(() => ExecuteEvent(label, _clock.Now, eventAction));
        }

        /// <summary>
        /// Stops the processor at once, so events still queued are skipped as cancelled. It then
        /// queues one delete event that bypasses those checks, runs deletedAction, and releases the
        /// processor even if deletedAction throws. Calls after the first return a completed task
        /// and do not run deletedAction.
        /// </summary>
        public Task Delete(Func<bool, Task> deletedAction)
        {
            lock (_statusLock)
            {
                if (_deleted)
                {
                    return Task.FromResult<object>(null);
                }

                _deleted = true;

                Stop();

                _log.System.TraceInfo(ENTITY_EVENTS, "Adding event DELETE, stopped={0}, count={1}", IsStopped, Count);
                return _sequenceTaskExecutor.Execute(() => ExecuteEvent<object>("Delete", _clock.Now, async x =>
                {
                    _log.System.TraceInfo(ENTITY_EVENTS, "Releasing event processor, stopped={0}, count={1}", IsStopped, Count);
                    try
                    {
                        await deletedAction(x);
                    }
                    finally
                    {
                        Release();
                    }
                    return null;

                }, true), true);
            }
        }

        /// <summary>
        /// Marks shutdown and queues a final event that releases the processor and then runs
        /// shutdownAction. With quick the token is cancelled first, so queued ordinary events are
        /// skipped; without it they still run before the shutdown event. Does nothing once the
        /// processor is stopped or released.
        /// </summary>
        public Task Shutdown(bool quick, Action shutdownAction)
        {
            lock (_statusLock)
            {
                if (_released || IsStopped)
                {
                    return TaskUtil.SuccessfulTask();
                }

                _shutdown = true;
                if (quick)
                {
                    _cancellationTokenSource.Cancel();
                }
            }

            _log.System.TraceInfo(ENTITY_EVENTS, "Adding event SHUTDOWN, stopped={0}, count={1}", IsStopped, Count);
            // The shutdown flag lets this event pass the stopped check, but it is still skipped if
            // the entity was deleted.
            return _sequenceTaskExecutor.Execute(() => ExecuteEvent("Shutdown", _clock.Now, x =>
            {
                Release();
                shutdownAction();
                return Task.FromResult<object>(null);
            }, false, true));
        }

        /// <summary>
        /// Takes effect at most once. The flag is set under the lock before the source is disposed,
        /// so Stop checks _released and does not cancel a disposed source.
        /// </summary>
        private void Release()
        {
            lock (_statusLock)
            {
                if (_released)
                {
                    return;
                }

                _released = true;
            }

            _cancellationTokenSource.Dispose();
        }

        private bool IsStopped => _cancellationTokenSource.IsCancellationRequested;

        /// <summary>
        /// Both callers invoke it while holding _statusLock.
        /// </summary>
        private void Stop()
        {
            _log.System.TraceInfo(ENTITY_EVENTS, "Stopping event processor, stopped={0}, count={1}", IsStopped, Count);
            _sequenceTaskExecutor.Stop();
            if (!_released) _cancellationTokenSource.Cancel();
        }

        private void MarkEntityUpdated()
        {
            lock (_statusLock)
            {
                _entityUpdated = true;
            }
        }

        /// <summary>
        /// Reloads the entity when reset is true or an update was marked, and does nothing once
        /// stopped. The flag is read and cleared under the lock, so a mark that arrives during the
        /// load causes another reload on the next event.
        /// </summary>
        private async Task LoadUpdatedEntity(bool reset)
        {
            if (IsStopped)
            {
                return;
            }

            bool updated;
            lock (_statusLock)
            {
                updated = _entityUpdated;
                _entityUpdated = false;
            }

            if (reset || updated)
            {
                _log.System.TraceInfo(ENTITY_EVENTS, "Loading updated entity, stopped={0}, count={1}", IsStopped, Count);
                bool entityFound = await _loadEntityFunc(reset);
                _log.System.TraceInfo(ENTITY_EVENTS, "Loaded updated entity ({0}), stopped={1}, count={2}", entityFound, IsStopped, Count);

                if (!entityFound)
                {
                    _log.System.TraceInfo(ENTITY_EVENTS, "Loading updated entity failed, was deleted");
                    await _clock.DelayTask(DeletedSleepDuration, CancellationToken);
                    // Delete stops the processor right away, but its delete event is not awaited
                    // here: it is queued behind the event that is running now.
                    TaskUtil.Separate(Delete(_defaultDeletedAction));
                    // Reset returns on this exception. In ExecuteEvent the processor is already
                    // stopped by then, so the event ends as cancelled instead of resetting.
                    throw new EntityDeletedException();
                }
            }
        }

        /// <summary>
        /// Retries a forced reload until it succeeds, the entity turns out to be deleted, or the
        /// processor stops. It waits _resetRetryInterval (60 seconds by default) after each other
        /// failure.
        /// </summary>
        private async Task Reset()
        {
            while (!IsStopped)
            {
                try
                {
                    await LoadUpdatedEntity(true);
                    _log.System.TraceInfo(ENTITY_EVENTS, "Reset of entity succeeded");
                    return;
                }
                catch (EntityDeletedException)
                {
                    _log.System.TraceInfo(ENTITY_EVENTS, "Reset of entity failed, was deleted");
                    return;
                }
                catch (Exception ex)
                {
                    HandleFailure(ex);
                    _log.System.TraceInfo(ENTITY_EVENTS, "Reset of entity failed");
                    await _clock.DelayTask(_resetRetryInterval, CancellationToken);
                }
            }
        }

        /// <summary>
        /// Runs one queued event. Example: the action throws on the first pass, Reset reloads the
        /// entity, and the loop calls the action again with retry=true. The loop ends only with a
        /// result or an exception. Delete events skip both the deleted and stopped checks; shutdown
        /// events skip only the stopped check.
        /// </summary>
        private async Task<T> ExecuteEvent<T>(string label, DateTime arrivalTime, Func<bool, Task<T>> action, bool delete = false, bool shutdown = false)
        {
            bool retry = false;

            try
            {
                while (true)
                {
                    _log.System.TraceInfo(ENTITY_EVENTS, "Event processing for '{0}' from {1} initiated", label, arrivalTime);
                    try
                    {
                        lock (_statusLock)
                        {
                            if (_deleted && !delete)
                            {
                                _log.System.TraceInfo(ENTITY_EVENTS, "Event processing for '{0}' from {1} skipped, task was deleted", label, arrivalTime);
                                throw new TaskCanceledException();
                            }

                            if (IsStopped && !shutdown && !delete)
                            {
                                _log.System.TraceInfo(ENTITY_EVENTS, "Event processing for '{0}' from {1} skipped, shutting down", label, arrivalTime);
                                throw new TaskCanceledException();
                            }
                        }

                        await LoadUpdatedEntity(false);

                        if (action != null)
                        {
                            _log.System.TraceInfo(ENTITY_EVENTS, "Event processing for '{0}' from {1} triggering action", label, arrivalTime);
                            return await action(retry);
                        }

                        _log.System.TraceInfo(ENTITY_EVENTS, "Event processing for '{0}' from {1} returning default", label, arrivalTime);
                        return default(T);
                    }
                    catch (TaskCanceledException)
                    {
                        _log.System.TraceInfo(ENTITY_EVENTS, "Event processing was cancelled");
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failure after stopping is reported as cancellation and does not start
                        // a reset.
                        if (IsStopped)
                        {
                            _log.System.TraceInfo(ENTITY_EVENTS, "Event processing failed for '{0}' from {1}, cancelling stopped task: {2}", label, arrivalTime, ex);
                            throw new TaskCanceledException("Cancelling stopped task.", ex);
                        }
                        _log.System.TraceInfo(ENTITY_EVENTS, "Event processing failed for '{0}' from {1}, resetting: {2}", label, arrivalTime, ex);

                        await Reset();
                        // The next pass tells the action it is a retry.
                        retry = true;
                    }
                }
            }
            finally
            {
                _log.System.TraceInfo(ENTITY_EVENTS, "Event processing for '{0}' from {1} finished", label, arrivalTime);
            }
        }
    }
}
