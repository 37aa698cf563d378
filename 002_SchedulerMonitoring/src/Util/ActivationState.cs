/*
 * Serializes activation changes for a component: a status change or a refresh runs the supplied
 * callbacks one at a time, and a request that arrives while one is running is parked as the single
 * desired next status. Each request takes a shared lock and reads the current, pending and desired
 * fields. It then either joins the running task, starts a new one, or cancels the running one and
 * queues behind it. When the running task ends, the first waiter that still finds its status
 * desired launches it, and waiters whose wish was replaced end cancelled. Disposing moves straight
 * to Closed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    public sealed class ActivationState : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Func<ActivationStatus, CancellationToken, Task> _executionFunc;
        private readonly Func<CancellationToken, Task> _refreshFunc;
        /// <summary>
        /// Starts as Inactive, the enum's zero value, until a transition completes.
        /// </summary>
        private ActivationStatus _currentStatus;
        /// <summary>
        /// Only one queued status is kept; a newer accepted request overwrites it.
        /// </summary>
        private ActivationStatus? _desiredStatus;
        /// <summary>
        /// Set to Active while a refresh runs, so transitions wait behind refreshes as well as
        /// behind transitions.
        /// </summary>
        private ActivationStatus? _pendingStatus;
        private Task _pendingTask;
        private CancellationTokenSource _pendingCancellation;

        public ActivationState(Func<ActivationStatus, CancellationToken, Task> executionFunc, Func<CancellationToken, Task> refreshFunc)
        {
            _executionFunc = executionFunc;
            _refreshFunc = refreshFunc;
        }

        public ActivationStatus Status { get { lock (_lock) return _currentStatus; } }

        public Task TransitionTo(ActivationStatus status)
        {
            lock (_lock)
            {
                // A repeat request for the status already being applied, with nothing queued,
                // joins the running task instead of starting another.
                if (!_desiredStatus.HasValue && _pendingStatus == status)
                {
                    return _pendingTask;
                }
                // Validity is checked against the status that will be reached next, the queued one
                // if any, otherwise the running one. Example: pending Active and queued Closed,
                // then a request for Active is refused because Closed to Active is not allowed.
                if (_desiredStatus.HasValue)
                {
                    if (!IsAllowedTransition(_desiredStatus.Value, status))
                    {
                        return TaskUtil.CancelledTask();
                    }
                    _desiredStatus = status;
                }
                else if (_pendingStatus.HasValue)
                {
                    if (!IsAllowedTransition(_pendingStatus.Value, status))
                    {
                        return TaskUtil.CancelledTask();
                    }
                    _desiredStatus = status;
                }
                else
                {
                    // Idle and already at the requested status: succeeds at once without calling
                    // the execution callback.
                    if (status == _currentStatus)
                    {
                        return TaskUtil.SuccessfulTask();
                    }
                    if (IsAllowedTransition(_currentStatus, status))
                    {
                        return LaunchTransition(status);
                    }
                    return TaskUtil.CancelledTask();
                }
                // Reached only after a request was queued: the running task's token is cancelled
                // so it can finish early, and Cancel runs on the thread pool so token callbacks do
                // not execute while this lock is held.
                var cancellation = _pendingCancellation;
                Task.Run(() => cancellation.Cancel());
                return WaitToTransition(_pendingTask, status);
            }
        }

        /// <summary>
        /// Active and Inactive switch either way and any status but Closed may go to Closed; Closed
        /// is terminal and pairs of equal statuses are refused.
        /// </summary>
        public bool IsAllowedTransition(ActivationStatus from, ActivationStatus to)
        {
            return from == ActivationStatus.Active && to == ActivationStatus.Inactive
                || from == ActivationStatus.Inactive && to == ActivationStatus.Active
                || from != ActivationStatus.Closed && to == ActivationStatus.Closed;
        }

        /// <summary>
        /// A refresh runs only when idle and Active; it leaves the current status unchanged.
        /// </summary>
        public Task Refresh()
        {
            lock (_lock)
            {
                if (_pendingStatus.HasValue || _currentStatus != ActivationStatus.Active)
                {
                    return TaskUtil.CancelledTask();
                }
                _pendingStatus = ActivationStatus.Active;
                _pendingCancellation = new CancellationTokenSource();
                _pendingTask = ExecuteRefresh(_pendingCancellation);
                return _pendingTask;
            }
        }

        /// <summary>
        /// Forces Closed without calling the execution callback and cancels any running token; the
        /// queued status is dropped, so its waiters end cancelled.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _currentStatus = ActivationStatus.Closed;
                _desiredStatus = null;
                _pendingStatus = null;
                if (_pendingCancellation != null)
                {
                    _pendingCancellation.Cancel();
                    _pendingCancellation.Dispose();
                    _pendingCancellation = null;
                }
                _pendingTask = null;
            }
        }

        /// <summary>
        /// The previous task's failure or cancellation is ignored; the queued request proceeds
        /// either way.
        /// </summary>
        private async Task WaitToTransition(Task pendingTask, ActivationStatus status)
        {
            try
            {
                await pendingTask;
            }
            catch (Exception)
            {
            }
            await AttemptWaitingTransition(status);
        }

        private Task AttemptWaitingTransition(ActivationStatus status)
        {
            lock (_lock)
            {
                if (_desiredStatus != status)
                {
                    return TaskUtil.CancelledTask();
                }
                _desiredStatus = null;
                if (status == _currentStatus)
                {
                    return TaskUtil.SuccessfulTask();
                }
                return LaunchTransition(status);
            }
        }

        /// <summary>
        /// Callers already hold the lock; taking it again is allowed because Monitor locks are
        /// re-entrant.
        /// </summary>
        private Task LaunchTransition(ActivationStatus status)
        {
            lock (_lock)
            {
                _pendingStatus = status;
                _pendingCancellation = new CancellationTokenSource();
                _pendingTask = ExecuteTransition(status, _pendingCancellation);
                return _pendingTask;
            }
        }

        /// <summary>
        /// Callback errors are swallowed and the target status becomes current even on failure; if
        /// the token was cancelled meanwhile, the returned task ends cancelled instead of
        /// successful.
        /// </summary>
        private async Task ExecuteTransition(ActivationStatus status, CancellationTokenSource cancellation)
        {
            try
            {
                await _executionFunc.Invoke(status, cancellation.Token);
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (_lock)
                {
                    _currentStatus = _pendingStatus.Value;
                    _pendingStatus = null;
                    _pendingTask = null;
                    var wasCancelled = _pendingCancellation.IsCancellationRequested;
                    _pendingCancellation.Dispose();
                    _pendingCancellation = null;
                    if (wasCancelled)
                    {
                        throw new TaskCanceledException();
                    }
                }
            }
        }

        private async Task ExecuteRefresh(CancellationTokenSource cancellation)
        {
            try
            {
                await _refreshFunc.Invoke(cancellation.Token);
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (_lock)
                {
                    _pendingStatus = null;
                    _pendingTask = null;
                    var wasCancelled = _pendingCancellation.IsCancellationRequested;
                    _pendingCancellation.Dispose();
                    _pendingCancellation = null;
                    if (wasCancelled)
                    {
                        throw new TaskCanceledException();
                    }
                }
            }
        }

        public enum ActivationStatus
        {
            Inactive,
            Active,
            Closed
        }
    }
}
