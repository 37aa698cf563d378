/*
 * Execution-related store. With returns a store bound to a given log scope, and LoadLicense takes
 * its exception handler and cancellation token on each call.
 */
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Scheduler.Master.Executor
{
    public interface IExecutionStore
    {
        IExecutionStore With(ILogScope logScope);
        Task<License> LoadLicense(Action<Exception> exceptionHandler, CancellationToken cancellationToken);
    }
}
