/*
 * Thread-safe holder for a single state value. Is checks the value, and AdvanceFrom changes it
 * only from an expected value and reports whether it did. Advance swaps in a new value and returns
 * the old one. All of these run under one lock, which Lock exposes to callers.
 */
using System.Collections.Generic;

namespace Scheduler.Monitoring.Util
{
    public class State<T>
    {
        private T _state;

        private readonly object _lock = new object();

        public State(T state)
        {
            _state = state;
        }

        public object Lock => _lock;

        public bool Is(T state)
        {
            lock(_lock)
            {
                return Eq(state, _state);
            }
        }

        public bool AdvanceFrom(T from, T to)
        {
            lock(_lock)
            {
                if(!Eq(_state, from))
                    return false;

                _state = to;
            }
            return true;
        }

        public T Advance(T to)
        {
            T result;
            lock(_lock)
            {
                result = _state;
                _state = to;
            }
            return result;
        }

        private static bool Eq(T a, T b)
        {
            return EqualityComparer<T>.Default.Equals(a, b);
        }
    }
}
