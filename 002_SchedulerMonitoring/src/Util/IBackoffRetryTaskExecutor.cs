/*
 * Runs an asynchronous operation with backoff retries. It can notify an optional handler that
 * receives a TimeSpan, an int and a bool, and it can be closed.
 */
using System;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    public interface IBackoffRetryTaskExecutor
    {
        Task<T> Execute<T>(
            Func<Task<T>> executor, 
            Func<TimeSpan, int, bool, Task> exceptionHandler = null);
        
        Task Execute(
            Func<Task> executor, 
            Func<TimeSpan, int, bool, Task> exceptionHandler = null);
        
        void Close();
    }
}
