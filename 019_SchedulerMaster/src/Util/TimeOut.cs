/*
 * Schedules callbacks to run after a delay, using the constructor's span when none is given. One
 * shared token source cancels every pending callback together.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Master.Util
{
    using Task = System.Threading.Tasks.Task;

    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class Timeout : ITimeout
    {
        private readonly TimeSpan _defaultTimeSpan;
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();

        public Timeout(TimeSpan defaultTimeSpan)
        {
            _defaultTimeSpan = defaultTimeSpan;
        }

        public DateTime TimeoutTime(DateTime startTime, TimeSpan? timeSpan = null)
        {
            return startTime + DelayTime(timeSpan);
        }

        /// <summary>
        /// A zero or negative delay runs timeoutAction at once on the caller's thread and returns
        /// null. Otherwise the action is chained after a cancellable delay and the expected timeout
        /// time is returned.
        /// </summary>
        public DateTime? Start(DateTime startTime, Action timeoutAction, TimeSpan? timeSpan = null)
        {
            var delayTime = DelayTime(timeSpan);

            if (delayTime <= TimeSpan.Zero)
            {
                timeoutAction();
                return null;
            }

            Task.Delay(delayTime, _tokenSource.Token).Then(timeoutAction);

            // startTime only shifts the returned time, not the delay itself. For example,
            // startTime 12:00:00 with 30 s returns 12:00:30, but the delay counts from when this
            // call is made.
            return TimeoutTime(startTime, delayTime);
        }

        /// <summary>
        /// Cancels the shared token, which affects every delay started so far and any started
        /// later.
        /// </summary>
        public void Stop()
        {
            if (!_tokenSource.IsCancellationRequested)
            {
                _tokenSource.Cancel();
            }
        }

        /// <summary>
        /// Disposes the token source even if Stop throws.
        /// </summary>
        public void Release()
        {
            try
            {
                Stop();
            }
            finally
            {
                _tokenSource.Dispose();
            }
        }

        private TimeSpan DelayTime(TimeSpan? timeSpan = null) => timeSpan ?? _defaultTimeSpan;
    }
}
