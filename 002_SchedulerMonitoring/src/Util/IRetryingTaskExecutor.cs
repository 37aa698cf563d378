/*
 * Runs a task factory with retries and passes exceptions to a handler. With derives an executor
 * bound to a log scope and to a choice about the repository access timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Monitoring.Util
{
    public interface IRetryingTaskExecutor
    {
        Task<T> Execute<T>(Func<Task<T>> taskFactory, Action<Exception> exceptionHandler, CancellationToken token);

        IRetryingTaskExecutor With(ILogScope logScope, bool useRepositoryAccessTimeout);
    }
}
