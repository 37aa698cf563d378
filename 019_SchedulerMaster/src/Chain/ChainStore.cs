/*
 * Implements IChainStore on top of a repository accessor. Each load or update becomes an operation
 * on a repository client. That operation is run through the accessor together with one exception
 * handler and one cancellation token, both given at construction. The accessor is wrapped with the
 * log scope and a flag that turns on its timeout mechanism unless the node configuration disables
 * it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Scheduler.Communication.Wrapper.Repository;
using System.Threading.Tasks;
using Scheduler.Core;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Master.Chain
{
    using Task = System.Threading.Tasks.Task;
    public class ChainStore : IChainStore
    {
        private readonly IRepositoryAccessor _repositoryAccessor;
        private readonly CancellationToken _cancellationToken;
        private readonly Action<System.Exception> _exceptionHandler;

        public ChainStore(ILogScope logScope, IRepositoryAccessor repositoryAccessor, Action<Exception> exceptionHandler, CancellationToken cancellationToken, INodeConfig nodeConfig)
        {
            // The second argument is the negation of the config switch, so timeouts are on unless
            // explicitly disabled.
            _repositoryAccessor = repositoryAccessor.With(logScope,!nodeConfig.AppConfig.DisableRepositoryAccessTimeoutMechanism.Value);
            _exceptionHandler = exceptionHandler;
            _cancellationToken = cancellationToken;
        }

        public Task<List<CompositeEvent>> LoadAllCompositeEvents()
        {
            return Access(c => c.GetMany<CompositeEvent>(null, false));
        }

        public Task<CompositeEvent> LoadCompositeEvent(Guid id)
        {
            return Access(c => c.Get<CompositeEvent>(id));
        }

        public Task UpdateCompositeEventOperational(CompositeEventOperational operational)
        {
            return Access(async c => await c.Put(operational));
        }

        public Task UpdateCompositeEventRuleOperational(CompositeEventRuleOperational operational)
        {
            return Access(async c => await c.Put(operational));
        }

        /// <summary>
        /// Both overloads send the same handler and token with every call, so failures and
        /// cancellation follow the owner's settings, not the caller's.
        /// </summary>
        private Task<T> Access<T>(Func<IRepositoryClient, Task<T>> operation)
        {
            return _repositoryAccessor.Access(operation, _exceptionHandler, _cancellationToken);
        }
        /// <summary>
        /// Adapts an operation that returns nothing into the generic accessor form by returning a
        /// null object after it completes.
        /// </summary>
        private Task Access(Func<IRepositoryClient, Task> operation)
        {
            return _repositoryAccessor.Access(async c => { await operation(c); return null as object; }, _exceptionHandler, _cancellationToken);
        }
    }
}
