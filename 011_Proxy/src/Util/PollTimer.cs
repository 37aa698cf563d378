/*
 * Runs an action on a thread-pool timer, once right after construction and then every interval,
 * until disposed; disposing twice is a no-op.
 */
using System;
using System.Threading;

namespace Proxy.Util
{
    public sealed class PollTimer : IPollTimer, IDisposable
    {
        public PollTimer(Action pollAction, TimeSpan interval)
        {
            if (pollAction == null)
            {
                throw new ArgumentNullException("pollAction");
            }

            _pollAction = pollAction;
            // A due time of zero means the first poll can start before the constructor returns,
            // and a slow action can overlap the next tick because the timer does not wait for
            // callbacks to finish.
            _timer = new Timer(PollCallback, null, TimeSpan.Zero, interval);
        }

        private void PollCallback(object state)
        {
            _pollAction();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing && _timer != null)
            {
                _timer.Dispose();
            }
            _timer = null;
            _disposed = true;
        }

        private readonly Action _pollAction;
        private Timer _timer;
        private volatile bool _disposed;
    }
}
