/*
 * Wraps one Marten lightweight session opened at read-committed isolation. Repositories obtained
 * from it queue their changes on that session, and SaveChangesAsync commits them together. Dispose
 * closes the session, so the unit is used once and then disposed.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using AppDistributionService.Model;
using Marten;

namespace AppDistributionService.DataAccess
{
    public class UnitOfWork : IUnitOfWork, IDisposable
    {
        private readonly IDocumentSession _session;
        private IRepository<AppDistributionStatus> _appDistributionStatus;

        private bool _disposed;

        public UnitOfWork(IDocumentStore documentStore)
        {
            _session = documentStore.LightweightSession(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Created lazily on first access and then reused, so every caller of this unit shares one
        /// repository and one session.
        /// </summary>
        public IRepository<AppDistributionStatus> AppDistributionStatus => _appDistributionStatus ?? (_appDistributionStatus = new MartenRepository<AppDistributionStatus>(_session));

        public async Task SaveChangesAsync()
        {
            await _session.SaveChangesAsync();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _session.Dispose();
                }
            }

            // Later Dispose calls find the flag set and do nothing.
            _disposed = true;
        }
    }
}
