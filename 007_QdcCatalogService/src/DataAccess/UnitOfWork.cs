/*
 * Opens one lightweight session at read-committed isolation when constructed, lends that session
 * to a lazily created repository, and saves or disposes the session on request.
 */
using System.Data;
using System.Threading.Tasks;
using Marten;
using QdcCatalogService.Model;

namespace QdcCatalogService.DataAccess
{
    /// <summary>
    /// One lightweight Marten session; its repositories commit together.
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        private readonly IDocumentSession _session;
        /// <summary>
        /// Created on first access and then reused, so every write through QdcServer lands in the
        /// same session.
        /// </summary>
        private IRepository<QdcServer> _qdcServer;

        public UnitOfWork(IDocumentStore documentStore)
        {
            _session = documentStore.LightweightSession(IsolationLevel.ReadCommitted);
        }

        public IRepository<QdcServer> QdcServer => _qdcServer ??= new MartenRepository<QdcServer>(_session);

        public Task SaveChangesAsync() => _session.SaveChangesAsync();

        public void Dispose() => _session.Dispose();
    }
}
