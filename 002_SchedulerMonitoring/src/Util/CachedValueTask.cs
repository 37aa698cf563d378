/*
 * Two time-based caches for asynchronous results. TaskValueCache keeps the last value from
 * whatever factory the caller passes in, while CachedTaskResult owns its factory and also caches
 * failures, with their own lifetime. In both, a one-permit SemaphoreSlim serializes Get, so
 * concurrent callers wait for a single factory call and then read the cached outcome.
 */
using System;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    public class TaskValueCache<T> : IDisposable
    {
        private readonly IClock _clock;
        private readonly TimeSpan _resultDuration;
        private readonly System.Threading.SemaphoreSlim _taskSemaphore;
        private T _resultValue;
        private DateTime? _invalidationTime;
        private bool _disposed;

        public TaskValueCache(IClock clock, TimeSpan resultDuration)
        {
            _clock = clock;
            _resultDuration = resultDuration;
            _taskSemaphore = new System.Threading.SemaphoreSlim(1);
        }

        public TaskValueCache(TimeSpan resultDuration) : this(new Clock(), resultDuration)
        {
        }

        public async Task<T> Get(Func<Task<T>> taskFactory)
        {
            await _taskSemaphore.WaitAsync();
            try
            {
                // An entry is still valid at exactly its invalidation time, because the comparison
                // is inclusive.
                if (_invalidationTime != null && _invalidationTime >= _clock.Now)
                {
                    return _resultValue;
                }
                // Cleared before the call so a throwing factory leaves nothing cached: the
                // exception reaches the caller and the next Get calls the factory again.
                _invalidationTime = null;
                var value = await taskFactory.Invoke();
                _resultValue = value;
                _invalidationTime = _clock.Now + _resultDuration;
                return value;
            }
            finally
            {
                _taskSemaphore.Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the semaphore; the flag makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                _taskSemaphore.Dispose();
                _disposed = true;
            }
        }
    }

    public class CachedTaskResult<T> : IDisposable
    {
        private readonly IClock _clock;
        private readonly TimeSpan _resultValueDuration;
        private readonly TimeSpan _resultExceptionDuration;
        private readonly Func<Task<T>> _taskFactory;
        private readonly System.Threading.SemaphoreSlim _taskSemaphore;
        /// <summary>
        /// Guards the cached fields apart from the semaphore because Clear does not wait for the
        /// semaphore.
        /// </summary>
        private object _lock = new object();
        private T _resultValue;
        private Exception _resultException;
        private DateTime? _invalidationTime;
        private bool _disposed;

        public CachedTaskResult(IClock clock, TimeSpan resultDuration, Func<Task<T>> taskFactory) : this(clock,
            resultDuration,resultDuration, taskFactory)
        {
        }

        public CachedTaskResult(IClock clock, TimeSpan resultValueDuration, TimeSpan resultExceptionDuration, Func<Task<T>> taskFactory)
        {
            _clock = clock;
            _resultValueDuration = resultValueDuration;
            _resultExceptionDuration = resultExceptionDuration;
            _taskFactory = taskFactory;
            _taskSemaphore = new System.Threading.SemaphoreSlim(1);
        }

        public async Task<T> Get()
        {
            await _taskSemaphore.WaitAsync();
            try
            {
                lock (_lock)
                {
                    // Within the window, a cached failure is rethrown as the same exception object
                    // to every caller. Example: value duration 30 s and exception duration 5 s: a
                    // success at t=0 is served until t=30, while a failure at t=0 is rethrown
                    // until t=5.
                    if (_invalidationTime != null && _invalidationTime >= _clock.Now)
                    {
                        if (_resultException != null)
                        {
                            throw _resultException;
                        }
                        return _resultValue;
                    }
                    _invalidationTime = null;
                }
                try
                {
                    var result = await _taskFactory.Invoke();
                    lock(_lock)
                    {
                        _resultValue = result;
                        // A success replaces any earlier cached failure.
                        _resultException = null;
                        _invalidationTime = _clock.Now + _resultValueDuration;
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    lock (_lock)
                    {
                        _resultException = ex;
                        _invalidationTime = _clock.Now + _resultExceptionDuration;
                    }
                    // The failure is cached and still reaches the current caller.
                    throw;
                }
            }
            finally
            {
                _taskSemaphore.Release();
            }
        }
        /// <summary>
        /// Forces the next Get to call the factory; the old value stays in its field but cannot be
        /// read until it is replaced.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _resultException = null;
                _invalidationTime = null;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                _taskSemaphore.Dispose();
                _disposed = true;
            }
        }
    }
}
