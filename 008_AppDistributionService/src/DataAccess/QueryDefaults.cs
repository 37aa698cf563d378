using System;
using System.Linq.Expressions;
using AppDistributionService.Model;

namespace AppDistributionService.DataAccess
{
    public static class QueryDefaults<T> where T : IPersistentModel
    {
        /// <summary>
        /// Default filter that excludes documents whose id is the empty Guid.
        /// </summary>
        public static Expression<Func<T, bool>> DefaultWhere { get; } = e => ((IPersistentModel)e).Id != Guid.Empty;

        /// <summary>
        /// Default ordering by id, with its key type kept alongside for callers that build the
        /// generic call by reflection.
        /// </summary>
        public static Expression<Func<T, Guid>> DefaultOrderBy { get; } = OrderById();
        public static Type DefaultOrderByType { get; } = typeof(Guid);

        /// <summary>
        /// e => e.Id on the document type itself, not through the interface, so Marten can
        /// translate it to SQL.
        /// </summary>
        private static Expression<Func<T, Guid>> OrderById()
        {
            var e = Expression.Parameter(typeof(T), "e");
            return Expression.Lambda<Func<T, Guid>>(Expression.Property(e, nameof(IPersistentModel.Id)), e);
        }
    }
}
