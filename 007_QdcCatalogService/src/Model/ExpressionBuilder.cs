/*
 * Builds LINQ predicate trees over persistent models: All gives a base predicate on the Id, and
 * And appends further conditions to an existing predicate, so a filter can start from All and grow
 * by repeated And calls.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace QdcCatalogService.Model
{
    public static class ExpressionBuilder
    {
        /// <summary>
        /// The Id is read through IPersistentModel, lifted to Guid? and compared with null using
        /// Guid's inequality operator, so the test is true whenever an Id value is present.
        /// </summary>
        public static Expression<Func<T, bool>> All<T>() where T : IPersistentModel
        {
            ParameterExpression p = Expression.Parameter(typeof(T), "entity");
            Expression body = Expression.NotEqual(
                Expression.Convert(Expression.Property(Expression.Convert(p, typeof(IPersistentModel)), typeof(IPersistentModel).GetMethod("get_Id")), typeof(Guid?)),
                Expression.Constant(null, typeof(Guid?)),
                false,
                typeof(Guid).GetMethod("op_Inequality", new Type[] { typeof(Guid), typeof(Guid) })
            );
            Expression<Func<T, bool>> finalExpr = Expression.Lambda<Func<T, bool>>(body, p);

            return finalExpr;
        }

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expr1,
            Expression<Func<T, bool>> expr2) where T : IPersistentModel
        {
            // expr2 is invoked with expr1's parameters instead of being rewritten, so both bodies
            // share one parameter; AndAlso evaluates expr2 only when expr1 holds.
            var invokedExpr = Expression.Invoke(expr2, expr1.Parameters.Cast<Expression>());
            return Expression.Lambda<Func<T, bool>>
            (
                Expression.AndAlso(expr1.Body, invokedExpr), expr1.Parameters
            );
        }
    }
}
