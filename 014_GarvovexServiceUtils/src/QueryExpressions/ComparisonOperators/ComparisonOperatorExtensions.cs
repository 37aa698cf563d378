/*
 * Builds LINQ expression-tree predicates for query comparison operators. Apply sends Eq, Ne, Sw,
 * Ew and So to builders that compare strings with OrdinalIgnoreCase and guard against a null left
 * side, and every other operator to the matching Expression factory for Gt, Ge, Lt and Le. The
 * string and Enumerable methods are looked up by reflection once, in the static constructor, and
 * reused on every call.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Garvovex.ServiceUtils.QueryExpressions.ComparisonOperators
{
    internal static class ComparisonOperatorExtensions
    {
        private delegate Expression ExpressionDelegate(Expression left, Expression right);

        private delegate BinaryExpression BinaryExpressionDelegate(Expression left, Expression right);

        /// <summary>
        /// Operators whose string forms need method calls rather than a single binary node.
        /// </summary>
        private static readonly System.Collections.Generic.IDictionary<ComparisonOperator, ExpressionDelegate>
            CaseComparisonExpressions;
        
        /// <summary>
        /// Ordering operators map directly to Expression factories, which throw
        /// InvalidOperationException when the operand types define no such operator, e.g. two
        /// strings.
        /// </summary>
        private static readonly System.Collections.Generic.IDictionary<ComparisonOperator, BinaryExpressionDelegate>
            ComparisonExpressions;

        private static readonly MethodInfo EnumerableContainsMethod;

        private static readonly MethodInfo EqualsMethod;
        private static readonly MethodInfo StartsWithMethod;
        private static readonly MethodInfo EndsWithMethod;
        private static readonly MethodInfo ContainsMethod;

        static ComparisonOperatorExtensions()
        {
            CaseComparisonExpressions =
                new System.Collections.Generic.Dictionary<ComparisonOperator, ExpressionDelegate>
                {
                    {ComparisonOperator.Eq, CreateEqualsExpression},
                    {ComparisonOperator.Ne, CreateNotEqualsExpression},
                    {ComparisonOperator.Sw, CreateStartsWithExpression},
                    {ComparisonOperator.Ew, CreateEndsWithExpression},
                    {ComparisonOperator.So, CreateContainsExpression}
                };
            
            ComparisonExpressions = new System.Collections.Generic.Dictionary<ComparisonOperator, BinaryExpressionDelegate>
            {
                {ComparisonOperator.Gt, Expression.GreaterThan},
                {ComparisonOperator.Ge, Expression.GreaterThanOrEqual},
                {ComparisonOperator.Lt, Expression.LessThan},
                {ComparisonOperator.Le, Expression.LessThanOrEqual}
            };
            
            // The first two-parameter Contains on Enumerable is
            // Contains<TSource>(IEnumerable<TSource>, TSource), closed over string for
            // string-array fields.
            EnumerableContainsMethod = typeof(Enumerable).GetMethods()
                .First(mi => mi.Name == "Contains" && mi.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(string));

            // The (string, StringComparison) overloads, so each call can pass OrdinalIgnoreCase.
            EqualsMethod = typeof(string).GetMethod(nameof(string.Equals),
                new[] {typeof(string), typeof(StringComparison)});
            StartsWithMethod = typeof(string).GetMethod(nameof(string.StartsWith),
                new[] {typeof(string), typeof(StringComparison)});
            EndsWithMethod = typeof(string).GetMethod(nameof(string.EndsWith), new[] {typeof(string), typeof(StringComparison)});
            ContainsMethod = typeof(string).GetMethod(nameof(string.Contains), new[] {typeof(string), typeof(StringComparison)});

        }
        
        /// <summary>
        /// An operator in neither dictionary makes the default arm throw KeyNotFoundException.
        /// </summary>
        public static Expression Apply(this ComparisonOperator op, Expression leftExpression, Expression rightExpression) =>
            op switch
            {
                ComparisonOperator.Eq => CaseComparisonExpressions[op](leftExpression, rightExpression),
                ComparisonOperator.Ne => CaseComparisonExpressions[op](leftExpression, rightExpression),
                ComparisonOperator.Sw => CaseComparisonExpressions[op](leftExpression, rightExpression),
                ComparisonOperator.Ew => CaseComparisonExpressions[op](leftExpression, rightExpression),
                ComparisonOperator.So => CaseComparisonExpressions[op](leftExpression, rightExpression),
                _ => ComparisonExpressions[op](leftExpression, rightExpression)
            };

        private static Expression CreateEqualsExpression(Expression left, Expression right)
        {
            if (left.Type == typeof(string) && right.Type == typeof(string))
            {
                return CreateStringComparisonExpression(left, right, EqualsMethod);
            }

            // For an array field and a string value, Eq means "the array holds the value";
            // Enumerable.Contains uses the default comparer, so unlike string Eq this is
            // case-sensitive, e.g. ["Admin"] Eq "admin" is false.
            if (left.Type == typeof(string[]) && right.Type == typeof(string))
            {
                return Expression.Call(EnumerableContainsMethod, left, right);
            }

            // Any other type pair falls to Expression.Equal, which needs compatible operand types.
            return Expression.Equal(left, right);
        }

        private static Expression CreateNotEqualsExpression(Expression left, Expression right)
        {
            if (left.Type == typeof(string) && right.Type == typeof(string))
            {
                // The negation sits inside the null guard, so a null left value gives false for Ne
                // as well as for Eq, e.g. null Ne "x" is false.
                return CreateStringComparisonExpression(left, right, EqualsMethod, negate: true);
            }

            return Expression.NotEqual(left, right);
        }

        private static Expression CreateStartsWithExpression(Expression left, Expression right)
        {
            return CreateStringComparisonExpression(left, right, StartsWithMethod);
        }

        private static Expression CreateEndsWithExpression(Expression left, Expression right)
        {
            return CreateStringComparisonExpression(left, right, EndsWithMethod);
        }

        private static Expression CreateContainsExpression(Expression left, Expression right)
        {
            return CreateStringComparisonExpression(left, right, ContainsMethod);
        }

        /// <summary>
        /// Builds left.Method(right, OrdinalIgnoreCase) as an instance call, guarded so a null left
        /// value at evaluation time does not match.
        /// </summary>
        private static Expression CreateStringComparisonExpression(Expression left, Expression right,
            MethodInfo stringComparisonMethod, bool negate = false)
        {
            // Sw, Ew and So come here directly, so they accept only string operands; Eq and Ne
            // reach here only after their own type check.
            if (left.Type != typeof(string))
            {
                throw new ArgumentException("The value must be a string", nameof(left));
            }

            if (right.Type != typeof(string))
            {
                throw new ArgumentException("The value must be a string", nameof(right));
            }

            var comparisonExpression = Expression.Constant(StringComparison.OrdinalIgnoreCase);
            var expression =
                Expression.Call(left, stringComparisonMethod, right, comparisonExpression);

            // AndAlso short-circuits, so the instance call never runs on a null left value.
            // Example: "Alice" Sw "al" passes the null check, and StartsWith ignoring case returns
            // true.
            return Expression.AndAlso(Expression.NotEqual(left, Expression.Constant(null, typeof(string))),
                negate ? Expression.Not(expression) : expression);
        }
    }
}
