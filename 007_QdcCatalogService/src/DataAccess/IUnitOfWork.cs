using System;
using System.Threading.Tasks;
using QdcCatalogService.Model;

namespace QdcCatalogService.DataAccess
{
    public interface IUnitOfWork : IDisposable
    {
        IRepository<QdcServer> QdcServer { get; }

        /// <summary>
        /// Inserts and updates are stored only once this is called.
        /// </summary>
        Task SaveChangesAsync();
    }
}
