/*
 * Runs repository client calls through a retrying executor, so that failed accesses are repeated
 * under a fixed retry policy. The public constructor builds the executor from the defaults below.
 * With returns a new accessor built from scoped copies of the executor and the client, and leaves
 * this instance unchanged.
 */
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Scheduler.Communication.Wrapper.Repository
{
    public class RepositoryAccessor : IRepositoryAccessor
    {
        /// <summary>
        /// These are the retry settings passed to RetryingTaskExecutor: a 10 second interval, a 5
        /// minute duration and 5 repetitions. The executor decides how they combine.
        /// </summary>
        private static readonly TimeSpan DefaultStoreRetryInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan DefaultStoreRetryDuration = TimeSpan.FromMinutes(5);
        private const int DefaultStoreRetryRepetitions = 5;

        private readonly IRetryingTaskExecutor _retryingTaskExecutor;
        private readonly IRepositoryClient _repositoryClient;

        public RepositoryAccessor(IClock clock, IRepositoryClient repositoryClient)
            : this(new RetryingTaskExecutor(clock, DefaultStoreRetryInterval, DefaultStoreRetryDuration, DefaultStoreRetryRepetitions), repositoryClient)
        { }

        private RepositoryAccessor(IRetryingTaskExecutor executor, IRepositoryClient repositoryClient)
        {
            _retryingTaskExecutor = executor;
            _repositoryClient = repositoryClient;
        }

        public IRepositoryAccessor With(ILogScope logScope, bool useRepositoryAccessTimeout)
        {
            return new RepositoryAccessor(_retryingTaskExecutor.With(logScope, useRepositoryAccessTimeout), _repositoryClient.With(logScope));
        }

        public Task<T> Access<T>(Func<IRepositoryClient, Task<T>> taskProducer, Action<Exception> exceptionHandler, CancellationToken token)
        {
            // The producer is called inside the lambda, not beforehand. Each time the executor
            // invokes the lambda, a new task is therefore started against the client, rather than
            // reusing one that has already finished.
            return _retryingTaskExecutor.Execute(() =>
            {
                return taskProducer(_repositoryClient);
            }, exceptionHandler, token);
        }
    }
}
