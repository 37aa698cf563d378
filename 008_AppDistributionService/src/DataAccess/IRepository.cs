/*
 * Generic data-access contract over a class entity. Writes are synchronous and return the entity,
 * while reads are asynchronous and take either a type with parameters or a LINQ predicate with
 * optional top, skip and ordering.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace AppDistributionService.DataAccess
{
    public interface IRepository<T> where T : class
    {
        T Insert(T t);
        T Update(T t);
        void Delete(Guid id);
        Task<T> GetById(Guid id);

        Task<IEnumerable<T>> GetWhere(Type entityType, params object[] parameters);

        Task<IEnumerable<T>> GetWhere(Expression<Func<T, bool>> expression, int? top = null, int? skip = null);

        Task<IEnumerable<T>> GetWhere<TKey>(Expression<Func<T, bool>> whereExpression,
            Expression<Func<T, TKey>> orderByExpression,
            int? top = null, int? skip = null, bool isAscending = true);
    }

    public static class PagingConstants
    {
        /// <summary>
        /// Default of 25 rows per page and a skip of zero for paged queries.
        /// </summary>
        public const int DEFAULT_PAGE_SIZE = 25;
        public const int NO_SKIP = 0;
    }
}
