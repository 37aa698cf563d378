// Stand-in for the maker's shared framework: a timer that runs a callback once per arming.
using System;
using System.Threading;

namespace Garvovex.Sense.ExtendedFramework.Extensions
{
    public interface IOneShotTimer : IDisposable
    {
        /// <summary>Runs the callback once after the delay; arming again replaces a callback not yet run.</summary>
        void Timeout(Action callback, TimeSpan delay);
    }

    public sealed class OneShotTimer : IOneShotTimer
    {
        private readonly Timer _timer;
        private Action _callback;

        public OneShotTimer()
        {
            _timer = new Timer(_ => Interlocked.Exchange(ref _callback, null)?.Invoke(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        public void Timeout(Action callback, TimeSpan delay)
        {
            _callback = callback ?? throw new ArgumentNullException(nameof(callback));
            _timer.Change(delay, System.Threading.Timeout.InfiniteTimeSpan);
        }

        public void Dispose() => _timer.Dispose();
    }
}
