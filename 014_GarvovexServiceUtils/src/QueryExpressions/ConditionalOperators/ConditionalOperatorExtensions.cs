/*
 * Joins two boolean expressions with the expression-tree node for a ConditionalOperator: And
 * becomes AndAlso and Or becomes OrElse, both of which short-circuit.
 */
using System.Linq.Expressions;

namespace Garvovex.ServiceUtils.QueryExpressions.ConditionalOperators
{
    internal static class ConditionalOperatorExtensions
    {
        private delegate BinaryExpression BinaryExpressionDelegate(Expression left, Expression right);

        private static readonly System.Collections.Generic.IDictionary<ConditionalOperator, BinaryExpressionDelegate>
            ConditionalExpressions;

        static ConditionalOperatorExtensions()
        {
            ConditionalExpressions =
                new System.Collections.Generic.Dictionary<ConditionalOperator, BinaryExpressionDelegate>
                {
                    {ConditionalOperator.And, Expression.AndAlso},
                    {ConditionalOperator.Or, Expression.OrElse}
                };
        }

        internal static BinaryExpression Apply(this ConditionalOperator op, Expression leftExpression,
            Expression rightExpression)
        {
            // Any other operator value throws KeyNotFoundException, and non-boolean operands make
            // AndAlso or OrElse throw.
            return ConditionalExpressions[op](leftExpression, rightExpression);
        }
    }
}
