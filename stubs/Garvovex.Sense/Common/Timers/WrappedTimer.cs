// Stand-in for the maker's shared framework: timers handed out by a container factory
// (Func<WrappedTimerParameters, IWrappedTimer>), and the clock the proxy reads.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Garvovex.Sense.Common.Timers
{
    public class WrappedTimerParameters
    {
        /// <param name="timeSpan">The wait before the first run.</param>
        /// <param name="period">The wait between later runs; -1 ms (Timeout.InfiniteTimeSpan) runs once.</param>
        /// <param name="action">What to run; it runs on a thread-pool thread.</param>
        /// <param name="cancellationToken">Stops the timer when cancelled.</param>
        /// <param name="onException">Gets what the action throws; without it the failure is traced.</param>
        public WrappedTimerParameters(TimeSpan timeSpan, TimeSpan period, Action action, CancellationToken cancellationToken = default(CancellationToken), Action<Exception> onException = null)
        {
            OnException = onException;
            TimeSpan = timeSpan;
            Period = period;
            Action = action ?? throw new ArgumentNullException(nameof(action));
            CancellationToken = cancellationToken;
        }

        public TimeSpan TimeSpan { get; }

        public TimeSpan Period { get; }

        public Action Action { get; }

        public CancellationToken CancellationToken { get; }

        public Action<Exception> OnException { get; }
    }

    /// <summary>A running timer; disposing it stops it.</summary>
    public interface IWrappedTimer : IDisposable
    {
    }

    public sealed class WrappedTimer : IWrappedTimer
    {
        // Keeps started timers reachable, since callers often drop the handle of a one-shot timer.
        private static readonly ConcurrentDictionary<WrappedTimer, byte> _active = new ConcurrentDictionary<WrappedTimer, byte>();

        private readonly Timer _timer;
        private readonly WrappedTimerParameters _parameters;
        private readonly CancellationTokenRegistration _registration;
        private int _disposed;

        public WrappedTimer(WrappedTimerParameters parameters)
        {
            _parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
            _active[this] = 0;
            _timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
            _registration = parameters.CancellationToken.Register(Dispose);
            if (!parameters.CancellationToken.IsCancellationRequested)
            {
                _timer.Change(parameters.TimeSpan, parameters.Period);
            }
        }

        private void Tick()
        {
            if (_disposed != 0 || _parameters.CancellationToken.IsCancellationRequested)
            {
                return;
            }
            try
            {
                _parameters.Action();
            }
            catch (Exception e)
            {
                // A throw on a timer thread would end the process.
                if (_parameters.OnException != null)
                    _parameters.OnException(e);
                else
                    System.Diagnostics.Trace.TraceError("Timer action failed: " + e);
            }
            finally
            {
                if (_parameters.Period < TimeSpan.Zero)
                {
                    // A one-shot timer is done once it has run.
                    _active.TryRemove(this, out _);
                }
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            _registration.Dispose();
            _timer.Dispose();
            _active.TryRemove(this, out _);
        }
    }

    public interface IDateTimeProvider
    {
        DateTime UtcNow();
    }

    public class DateTimeProvider : IDateTimeProvider
    {
        public DateTime UtcNow() => DateTime.UtcNow;
    }
}
