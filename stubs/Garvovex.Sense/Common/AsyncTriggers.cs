// Stand-in for the maker's shared framework: triggers that run registered actions off the caller's thread.
// AsyncTrigger runs its actions once per Trig (a Trig while they run causes one more run); DelayedTrigger runs its
// action once the given delay has passed since the last Trig.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.Sense.Common.Triggers
{
    public interface IAsyncTrigger
    {
        void RegisterAction(Action action);
        void Trig();
    }

    public class AsyncTrigger : IAsyncTrigger
    {
        private readonly List<Action> _actions = new List<Action>();
        private int _state; // 0 idle, 1 running, 2 running and triggered again

        public void RegisterAction(Action action)
        {
            lock (_actions) _actions.Add(action);
        }

        public void Trig()
        {
            if (Interlocked.Increment(ref _state) == 1) Task.Run(Run);
            else Interlocked.Exchange(ref _state, 2);
        }

        private void Run()
        {
            do
            {
                Interlocked.Exchange(ref _state, 1);
                Action[] actions;
                lock (_actions) actions = _actions.ToArray();
                foreach (var action in actions)
                {
                    try { action(); }
                    catch { /* one failing action must not stop the others */ }
                }
            } while (Interlocked.CompareExchange(ref _state, 0, 1) != 1);
        }
    }

    public class DelayedTrigger : IDisposable
    {
        private readonly CancellationToken _cancellationToken;
        private readonly Action _action;
        private readonly Timer _timer;
        private readonly TimeSpan _delay;

        public DelayedTrigger(CancellationToken cancellationToken, TimeSpan delay, Action action)
        {
            _cancellationToken = cancellationToken;
            _delay = delay;
            _action = action;
            _timer = new Timer(_ =>
            {
                if (_cancellationToken.IsCancellationRequested) return;
                try { _action(); }
                catch { /* the trigger stays usable */ }
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Trig()
        {
            _timer.Change(_delay, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
