using System;
using System.Threading.Tasks;
using QdcCatalogService.Model;

namespace QdcCatalogService.DataAccess
{
    public interface IRepository<T> where T : class, IPersistentModel
    {
        T Insert(T t);

        T Update(T t);

        /// <summary>
        /// Null when no document has the id.
        /// </summary>
        Task<T> GetById(Guid id);
    }
}
