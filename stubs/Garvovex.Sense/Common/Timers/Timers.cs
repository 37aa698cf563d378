// Stand-in for the maker's shared framework: timers. A wrapped timer runs an action after a due time and then
// every period (a period of -1 ms runs it once); a one-shot timer runs a callback once after a time-out.
using System;
using System.Threading;

namespace Garvovex.Sense.Common.Timers
{
    public class WrappedTimerParameters
    {
        public WrappedTimerParameters(TimeSpan timeSpan, TimeSpan period, Action action, CancellationToken cancellationToken = default(CancellationToken), Action<Exception> onError = null)
        {
            OnError = onError;
            TimeSpan = timeSpan;
            Period = period;
            Action = action;
            CancellationToken = cancellationToken;
        }

        public TimeSpan TimeSpan { get; }
        public TimeSpan Period { get; }
        public Action Action { get; }
        public CancellationToken CancellationToken { get; }
        public Action<Exception> OnError { get; }
    }

    public interface IWrappedTimer : IDisposable
    {
    }

    /// <summary>Starts on construction; a cancelled token or Dispose stops it. Exceptions of the action are swallowed.</summary>
    public class WrappedTimer : IWrappedTimer
    {
        private readonly Timer _timer;
        private readonly WrappedTimerParameters _parameters;
        private readonly CancellationTokenRegistration _registration;

        public WrappedTimer(WrappedTimerParameters parameters)
        {
            _parameters = parameters;
            _timer = new Timer(Callback, null, parameters.TimeSpan, parameters.Period);
            _registration = parameters.CancellationToken.Register(Dispose);
        }

        private void Callback(object state)
        {
            if (_parameters.CancellationToken.IsCancellationRequested) return;
            try
            {
                _parameters.Action?.Invoke();
            }
            catch (Exception ex)
            {
                // a failing action must not end the timer thread
                try { _parameters.OnError?.Invoke(ex); } catch { }
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
            _registration.Dispose();
        }
    }

    public interface IOneShotTimer : IDisposable
    {
        /// <summary>Runs the callback once after the interval; a new call replaces a pending one.</summary>
        void Timeout(Action callback, TimeSpan interval);
    }

    public class OneShotTimer : IOneShotTimer
    {
        private readonly object _lock = new object();
        private Timer _timer;

        public void Timeout(Action callback, TimeSpan interval)
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = new Timer(_ => callback(), null, interval, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
