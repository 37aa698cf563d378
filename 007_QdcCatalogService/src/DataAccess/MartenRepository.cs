/*
 * Stamps audit dates on documents before queuing them in the given Marten session, and loads
 * documents by id through that same session.
 */
using System;
using System.Threading.Tasks;
using Marten;
using QdcCatalogService.Model;

namespace QdcCatalogService.DataAccess
{
    /// <summary>
    /// Documents of one type in a Marten session; writes wait for the session's SaveChangesAsync.
    /// </summary>
    public class MartenRepository<T> : IRepository<T> where T : PersistentModel
    {
        private readonly IDocumentSession _session;

        public MartenRepository(IDocumentSession session)
        {
            _session = session;
        }

        public T Insert(T t)
        {
            // ??= keeps an existing CreatedDate, so inserting a document that already has one
            // leaves that date unchanged.
            t.CreatedDate ??= DateTime.UtcNow;
            _session.Insert(t);
            return t;
        }

        public T Update(T t)
        {
            // ModifiedDate is overwritten in UTC on every update.
            t.ModifiedDate = DateTime.UtcNow;
            _session.Update(t);
            return t;
        }

        public async Task<T> GetById(Guid id)
        {
            return await _session.LoadAsync<T>(id);
        }
    }
}
