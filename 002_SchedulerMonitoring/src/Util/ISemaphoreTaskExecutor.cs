/*
 * Runs task factories under a semaphore, optionally labelled and cancellable. Reports how many are
 * waiting and executing, and how many slots are free.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Scheduler.Monitoring.Util
{
    public interface ISemaphoreTaskExecutor
    {
        int WaitingCount { get; }
        
        int FreeCount { get; }

        int ExecutingCount { get; }
        
        Task Execute(Func<Task> taskFactory, CancellationToken cancellationToken, string label=null);
        
        Task<T> Execute<T>(Func<Task<T>> taskFactory, CancellationToken cancellationToken, string label=null);
    }

}
