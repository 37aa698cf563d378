/*
 * Base repository that turns where and order expressions into paged queries over the Query
 * supplied by a subclass. Writes go through the abstract Core methods, and Update stamps the
 * modification time first. A reflective overload lets callers pick the order key type at runtime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using AppDistributionService.Model;
using Marten;

namespace AppDistributionService.DataAccess
{
    public abstract class Repository<T> : IRepository<T> where T : PersistentModel
    {
        protected Repository()
        {
            // GetMethods sees only public methods, so the one found is the public generic
            // GetWhere<TKey>, which is later closed over a runtime key type.
            GenericGetWhereMethodInfo = GetType().GetMethods().First(x => (x.Name == "GetWhere") && x.ContainsGenericParameters);
        }

        protected abstract IQueryable<T> Query { get; }

        private MethodInfo GenericGetWhereMethodInfo { get; }

        protected abstract T InsertCore(T t);

        protected abstract T UpdateCore(T t);

        protected abstract void DeleteCore(Guid id);

        public T Insert(T t)
        {
            return InsertCore(t);
        }

        public T Update(T t)
        {
            // Only updates set ModifiedDate, in UTC. Insert leaves the value it was given.
            t.ModifiedDate = DateTime.UtcNow;
            return UpdateCore(t);
        }

        public void Delete(Guid id)
        {
            DeleteCore(id);
        }

        public async Task<T> GetById(Guid id)
        {
            return await Query.FirstOrDefaultAsync(x => x.Id == id);
        }

        public Task<IEnumerable<T>> GetWhere(Type entityType, object[] parameters)
        {
            // Closes GetWhere<TKey> with entityType as TKey; parameters must match
            // whereExpression, orderByExpression, top, skip and isAscending in that order. For
            // example, typeof(Guid) with QueryDefaults' DefaultWhere and DefaultOrderBy, 10, 20
            // and true returns rows 21 to 30 by ascending Id.
            return (Task<IEnumerable<T>>)GenericGetWhereMethodInfo.MakeGenericMethod(entityType).Invoke(this, parameters);
        }

        public async Task<IEnumerable<T>> GetWhere(Expression<Func<T, bool>> expression, int? top = null, int? skip = null)
        {
            // Ordering by Id keeps Skip/Take pages stable between calls. A null skip or top falls
            // back to the PagingConstants defaults.
            return await Query.Where(expression).OrderBy(o => o.Id).Skip(skip ?? PagingConstants.NO_SKIP).Take(top ?? PagingConstants.DEFAULT_PAGE_SIZE).ToListAsync();
        }

        public async Task<IEnumerable<T>> GetWhere<TKey>(
            Expression<Func<T, bool>> whereExpression,
            Expression<Func<T, TKey>> orderByExpression,
            int? top = null,
            int? skip = null,
            bool isAscending = true)
        {
            var query = Query.Where(whereExpression);

            query = isAscending
                ? query.OrderBy(orderByExpression)
                : query.OrderByDescending(orderByExpression);

            // Skip is applied before Take, so skip 20 with top 10 yields the 21st to 30th ordered
            // rows.
            query = query.Skip(skip ?? PagingConstants.NO_SKIP).Take(top ?? PagingConstants.DEFAULT_PAGE_SIZE);

            return await query.ToListAsync();
        }
    }
}
