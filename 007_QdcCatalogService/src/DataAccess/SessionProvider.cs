/*
 * Builds units of work through a factory delegate, either one passed in directly or one that opens
 * a UnitOfWork on a document store.
 */
using System;
using Marten;

namespace QdcCatalogService.DataAccess
{
    public class SessionProvider : ISessionProvider
    {
        private readonly Func<IUnitOfWork> _activator;

        public SessionProvider(Func<IUnitOfWork> activator)
        {
            _activator = activator;
        }

        /// <summary>
        /// Units of work on one document store.
        /// </summary>
        public SessionProvider(IDocumentStore documentStore)
            : this(() => new UnitOfWork(documentStore))
        {
        }

        /// <summary>
        /// Each call runs the delegate again.
        /// </summary>
        public IUnitOfWork CreateUnitOfWork() => _activator();
    }
}
