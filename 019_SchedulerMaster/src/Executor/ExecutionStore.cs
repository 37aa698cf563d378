/*
 * Gives executions access to the repository: the constructor scopes a repository accessor to a log
 * scope, the license is loaded through that accessor, and any exception from the access is
 * rethrown as an ExecutionStoreException.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Core;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Master.Executor
{
    public class ExecutionStore : IExecutionStore
    {
        private readonly INodeConfig _nodeConfig;
        private readonly IRepositoryAccessor _repositoryAccessor;

        public ExecutionStore(ILogScope logScope, IRepositoryAccessor repositoryAccessor, INodeConfig nodeConfig)
        {
            _nodeConfig = nodeConfig;
            // The accessor's timeout mechanism is on unless the node's app config sets
            // DisableRepositoryAccessTimeoutMechanism.
            _repositoryAccessor = repositoryAccessor.With(logScope, !nodeConfig.AppConfig.DisableRepositoryAccessTimeoutMechanism.Value);
        }

        public IExecutionStore With(ILogScope logScope)
        {
            // The constructor calls With again on the already scoped accessor, this time with the
            // new log scope.
            return new ExecutionStore(logScope, _repositoryAccessor, _nodeConfig);
        }

        public Task<License> LoadLicense(Action<Exception> exceptionHandler, CancellationToken cancellationToken)
        {
            return Access(c => c.GetLicense(), exceptionHandler, cancellationToken);
        }

        private async Task<T> Access<T>(Func<IRepositoryClient, Task<T>> operation, Action<Exception> exceptionHandler, CancellationToken cancellationToken)
        {
            try
            {
                return await _repositoryAccessor.Access(operation, exceptionHandler, cancellationToken);
            }
            catch (Exception exception)
            {
                throw new ExecutionStoreException("Failed when accessing execution store.", exception);
            }
        }
    }

    /// <summary>
    /// Offers the usual exception constructors, including the protected one used for
    /// deserialization.
    /// </summary>
    [Serializable]
    public class ExecutionStoreException : Exception
    {
        public ExecutionStoreException()
        {
        }

        public ExecutionStoreException(string message) : base(message)
        {
        }

        public ExecutionStoreException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ExecutionStoreException(SerializationInfo info, StreamingContext context) : base(info, context)
        { 
        }
    }
}
