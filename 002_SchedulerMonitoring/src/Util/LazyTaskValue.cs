/*
 * Computes a value on the first Get and returns it to every later caller until Clear. A one-permit
 * semaphore makes concurrent first callers wait for a single factory call rather than running it
 * several times.
 */
using System;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    public class LazyTaskValue<T> : IDisposable where T : class
    {
        private readonly Func<Task<T>> _taskFactory;
        private readonly System.Threading.SemaphoreSlim _taskSemaphore;
        private T _result;
        /// <summary>
        /// A separate flag lets a null result count as computed, so it is not recomputed.
        /// </summary>
        private bool _resultSet;
        private bool _disposed;
        private readonly object _resultLock = new object();

        public LazyTaskValue(Func<Task<T>> taskFactory)
        {
            _taskFactory = taskFactory;
            _taskSemaphore = new System.Threading.SemaphoreSlim(1);
        }

        public async Task<T> Get()
        {
            await _taskSemaphore.WaitAsync();
            try
            {
                lock (_resultLock)
                {
                    if (_resultSet)
                    {
                        return _result;
                    }
                }
                // If the factory throws, nothing is stored and the exception propagates, so the
                // next Get tries again.
                var result = await _taskFactory.Invoke();
                lock (_resultLock)
                {
                    _result = result;
                    _resultSet = true;
                }
                return result;
            }
            finally
            {
                _taskSemaphore.Release();
            }
        }

        /// <summary>
        /// Does not wait for the semaphore: a Get already running can still store its result after
        /// Clear.
        /// </summary>
        public void Clear()
        {
            lock (_resultLock)
            {
                _result = null;
                _resultSet = false;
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
