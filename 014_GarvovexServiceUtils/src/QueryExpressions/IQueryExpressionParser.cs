using System;
using System.Linq.Expressions;

namespace Garvovex.ServiceUtils.QueryExpressions
{
    /// <summary>
    /// Builds expression trees over T from filter and order-by text.
    /// </summary>
    public interface IQueryExpressionParser
    {
        Expression FromFilter<T>(string filter);

        Expression FromOrderBy<T>(string orderBy, out Type propertyType);

        LambdaExpression ToLambda<T>(Expression expression);
    }
}
