/*
 * Retries an asynchronous operation without limit, with a growing pause between failures, until it
 * succeeds or the executor is closed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    public class BackoffRetryTaskExecutor : IBackoffRetryTaskExecutor
    {
        private readonly IClock _clock;
        private readonly TimeSpan _initialInterval;
        private readonly TimeSpan _maxInterval;
        private readonly int _slowDownTries;
        private bool _stopped;
        private readonly object _lock = new object();

        public BackoffRetryTaskExecutor(TimeSpan initialInterval, TimeSpan maxInterval, int slowDownTries, IClock clock = null)
        {
            _initialInterval = initialInterval;
            _maxInterval = maxInterval;
            _slowDownTries = slowDownTries;
            _clock = clock ?? new Clock();
        }

        /// <summary>
        /// Every _slowDownTries-th failure doubles the pause, capped at the maximum. Example:
        /// initial 1 s, maximum 5 s, slowDownTries 2: failures 1 to 6 wait 1, 2, 2, 4, 4 and 5 s.
        /// The handler receives the new pause, the failure count and whether the pause just
        /// doubled. A slowDownTries of zero makes the modulo throw DivideByZeroException from
        /// inside the catch.
        /// </summary>
        public async Task<T> Execute<T>(Func<Task<T>> executor, Func<TimeSpan, int, bool, Task> exceptionHandler = null)
        {
            var interval = _initialInterval;
            var tries = 0;
            while(true)
            {
                // Close is observed only here, before each attempt; a pause already under way is
                // not interrupted because it uses no cancellation token.
                lock (_lock)
                {
                    if (_stopped)
                    {
                        throw new TaskCanceledException();
                    }
                }
                try
                {
                    return await executor.Invoke();
                }
                catch (Exception)
                {
                    var retryDouble = ++tries % _slowDownTries == 0;
                    if (retryDouble)
                    {
                        interval = interval.Add(interval);
                        interval = _maxInterval < interval ? _maxInterval : interval;
                    }
                    await (exceptionHandler?.Invoke(interval, tries, retryDouble) ?? TaskUtil.SuccessfulTask());
                    await _clock.DelayTask(interval, CancellationToken.None);
                }
            }
        }

        public Task Execute(Func<Task> executor, Func<TimeSpan, int, bool, Task> exceptionHandler = null)
        {
            // Wraps the operation so it returns null, reusing the generic retry loop.
            return Execute<object>(async () => { await executor();
                return null; }, exceptionHandler);
        }

        public void Close()
        {
            lock (_lock)
            {
                _stopped = true;
            }
        }
    }
}
