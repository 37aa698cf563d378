/*
 * Declares a wrapper that runs a repository call, given as a function of IRepositoryClient, with
 * an exception handler and cancellation token, plus a variant bound to a log scope and timeout
 * flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Communication.Wrapper.Repository
{
    public interface IRepositoryAccessor
    {
        IRepositoryAccessor With(ILogScope logScope, bool useRepositoryAccessTimeout);

        Task<T> Access<T>(Func<IRepositoryClient, Task<T>> taskProducer, Action<Exception> exceptionHandler, CancellationToken token);
    }
}
