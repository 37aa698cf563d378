// Stand-in for the maker's shared framework: triggers that run work in the background, once for
// any number of pulls that come before it starts.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.Sense.Common.Triggers
{
    /// <summary>Runs its registered actions on a pool thread when pulled; pulls while a run is pending make no second run.</summary>
    public interface IAsyncTrigger
    {
        void RegisterAction(Action action);

        void Trig();
    }

    public class AsyncTrigger : IAsyncTrigger
    {
        private readonly List<Action> _actions = new List<Action>();
        private int _pending;

        public void RegisterAction(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            lock (_actions)
            {
                _actions.Add(action);
            }
        }

        public void Trig()
        {
            if (Interlocked.Exchange(ref _pending, 1) != 0)
            {
                return;
            }
            Task.Run(() =>
            {
                Interlocked.Exchange(ref _pending, 0);
                Action[] actions;
                lock (_actions)
                {
                    actions = _actions.ToArray();
                }
                foreach (var action in actions)
                {
                    action();
                }
            });
        }
    }

    /// <summary>Runs the action once the delay has passed since the first pull not yet served.</summary>
    public sealed class DelayedTrigger : IDisposable
    {
        private readonly CancellationToken _cancellationToken;
        private readonly TimeSpan _delay;
        private readonly Action _action;
        private readonly Timer _timer;
        private int _pending;
        private int _disposed;

        public DelayedTrigger(CancellationToken cancellationToken, TimeSpan delay, Action action)
        {
            _cancellationToken = cancellationToken;
            _delay = delay;
            _action = action ?? throw new ArgumentNullException(nameof(action));
            _timer = new Timer(_ => Run(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Trig()
        {
            if (_disposed != 0 || _cancellationToken.IsCancellationRequested)
            {
                return;
            }
            if (Interlocked.Exchange(ref _pending, 1) != 0)
            {
                return;
            }
            try
            {
                _timer.Change(_delay, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Run()
        {
            Interlocked.Exchange(ref _pending, 0);
            if (_disposed != 0 || _cancellationToken.IsCancellationRequested)
            {
                return;
            }
            _action();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            _timer.Dispose();
        }
    }
}
