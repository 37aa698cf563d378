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
        public static Expression<Func<T, Guid>> DefaultOrderBy { get; } = e => ((IPersistentModel)e).Id;
        public static Type DefaultOrderByType { get; } = typeof(Guid);
    }
}
