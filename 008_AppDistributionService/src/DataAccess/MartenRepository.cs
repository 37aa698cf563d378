/*
 * Backs the abstract repository with a Marten document session. Queries read through the session,
 * while inserts, updates and deletes are only queued on it and reach the database when the owning
 * unit of work saves the session's changes.
 */
using System;
using System.Linq;
using AppDistributionService.Model;
using Marten;

namespace AppDistributionService.DataAccess
{
    public class MartenRepository<T> : Repository<T> where T : PersistentModel
    {
        private readonly IDocumentSession _documentSession;

        public MartenRepository(IDocumentSession documentSession)
        {
            _documentSession = documentSession;
        }

        protected override IQueryable<T> Query => _documentSession.Query<T>();

        protected override T InsertCore(T t)
        {
            _documentSession.Store<T>(t);
            return t;
        }

        protected override T UpdateCore(T t)
        {
            _documentSession.Store(t);
            return t;
        }

        protected override void DeleteCore(Guid id)
        {
            // Deletes by predicate on Id, so the document does not have to be loaded first.
            _documentSession.DeleteWhere<T>(x => x.Id == id);
        }
    }
}
