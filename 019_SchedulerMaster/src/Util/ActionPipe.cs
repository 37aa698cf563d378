/*
 * Passes actions through one of three states: open runs them at once, hold queues them, and closed
 * rejects them with a false return. Open and Close flush the queued actions in the order they were
 * pushed, and any exception an action throws is swallowed. All state changes happen under the lock
 * on the queue.
 */
using System;
using System.Collections.Generic;

namespace Scheduler.Master.Util
{
    public class ActionPipe
    {
        private readonly List<Action> _heldActions = new List<Action>();
        private bool _closed;
        private bool _hold;

        public void Open()
        {
            lock (_heldActions)
            {
                _hold = false;
                _closed = false;

                // Flush takes the same lock again, which works because C# locks are re-entrant on
                // the same thread.
                Flush();
            }
        }

        public void Hold()
        {
            lock (_heldActions)
            {
                _hold = true;
                _closed = false;
            }
        }

        public void Close()
        {
            lock (_heldActions)
            {
                // Close flushes before it sets closed, so actions held earlier still run instead
                // of being dropped.
                Flush();

                _hold = false;
                _closed = true;
            }
        }

        public bool Push(Action action)
        {
            lock (_heldActions)
            {
                if (_closed)
                {
                    return false;
                }

                if (_hold)
                {
                    _heldActions.Add(action);
                    return true;
                }
            }

            // Runs outside the lock, so an action pushed while open executes on the caller's
            // thread and does not block other pushes or state changes.
            action();
            return true;
        }

        private void Flush()
        {
            lock (_heldActions)
            {
                foreach (var action in _heldActions)
                {
                    try
                    {
                        action();
                    }
                    catch (Exception)
                    {
                    }
                }

                _heldActions.Clear();
            }
        }
    }
}
