/*
 * Retries an asynchronous operation at a fixed interval until it succeeds or both a minimum time
 * window and a minimum retry count are used up, then throws ExecutionTimeoutException.
 * Cancellation exceptions pass straight through, and other failures go to the optional handler
 * before each pause. An optional mode gives each attempt a doubling timeout and logs late
 * successes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Monitoring.Util
{
    public class RetryingTaskExecutor : IRetryingTaskExecutor
    {
        private readonly IClock _clock;
        private readonly TimeSpan _interval;
        private readonly TimeSpan _leastTimeLimit;
        private readonly int _leastRepetitionLimit;
        private readonly ILogScope _logScope;
        /// <summary>
        /// False, with _logScope null, unless set through the six-argument constructor or With.
        /// </summary>
        private readonly bool _useRepositoryAccessTimeout;

        public RetryingTaskExecutor(IClock clock, TimeSpan interval, 
            TimeSpan leastTimeLimit, int leastRepetitionLimit)
        {
            _clock = clock;
            _interval = interval;
            _leastTimeLimit = leastTimeLimit;
            _leastRepetitionLimit = leastRepetitionLimit;
        }

        public RetryingTaskExecutor(IClock clock, TimeSpan interval,
            TimeSpan leastTimeLimit, int leastRepetitionLimit, ILogScope logScope, bool useRepositoryAccessTimeout)
            : this(clock, interval, leastTimeLimit, leastRepetitionLimit)
        {
            _logScope = logScope;
            _useRepositoryAccessTimeout = useRepositoryAccessTimeout;
        }

        /// <summary>
        /// Returns a new executor with the same limits and leaves this one unchanged.
        /// </summary>
        public IRetryingTaskExecutor With(ILogScope logScope, bool useRepositoryAccessTimeout)
        {
            return new RetryingTaskExecutor(_clock, _interval, _leastTimeLimit, _leastRepetitionLimit, logScope, useRepositoryAccessTimeout);
        }

        public async Task<T> Execute<T>(Func<Task<T>> taskFactory, Action<Exception> exceptionHandler,
            CancellationToken token)
        {
            var endTime = _clock.Now + _leastTimeLimit;
            var repetitionCount = 0;
            var accessGuid = Guid.NewGuid();
            // Retrying goes on while either limit is unmet, both counted from the first attempt
            // with pauses included. Example: interval 1 s, time limit 3 s, repetition limit 5, a
            // task that fails at once: attempts start near 0, 1, 2, 3 and 4 s, and the loop ends
            // at about 5 s.
            while (_clock.Now < endTime || repetitionCount < _leastRepetitionLimit)
            {
                TaskUtil.CancelIfRequested(token, null);
                var task = taskFactory.Invoke();
                try
                {
                    if (_useRepositoryAccessTimeout)
                    {
                        // Attempt n, counted from zero, is allowed 2^n minutes: 1, 2, 4, 8 and so
                        // on. A timed-out attempt is left running and its result is never read;
                        // the TimeoutException is caught below and retried like any other failure.
                        var timeoutDuration = TimeSpan.FromMinutes(1 * Math.Pow(2, repetitionCount));
                        await Task.WhenAny(task, Task.Delay(timeoutDuration, token));
                        if (task.IsCompleted)
                        {
                            if (repetitionCount != 0)
                            {
                                // Logged only when an attempt after the first succeeds, with the
                                // per-call trace ID also used in timeout messages.
                                _logScope?.System.Info($"Repository access attempt {repetitionCount + 1} ran to completion. Trace ID: {accessGuid}");
                            }
                            return await task;
                        }
                        TaskUtil.CancelIfRequested(token, null);
                        throw new TimeoutException($"Repository access attempt {repetitionCount + 1} reached timeout of {timeoutDuration}. Trace ID: {accessGuid}");
                    }
                    return await task;
                }
                catch (TaskCanceledException)
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    exceptionHandler?.Invoke(ex);
                    await _clock.DelayTask(_interval, token);
                    repetitionCount++;
                }
            }
            throw new ExecutionTimeoutException();
        }
    }
}
