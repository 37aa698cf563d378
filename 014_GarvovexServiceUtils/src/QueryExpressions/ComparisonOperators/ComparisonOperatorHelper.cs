/*
 * Maps operator text to ComparisonOperator by matching enum names case-insensitively;
 * GetComparisonOperator rejects unknown text with InvalidExpressionException.
 */
using System;
using System.Data;
using System.Linq;

namespace Garvovex.ServiceUtils.QueryExpressions.ComparisonOperators
{
    internal static class ComparisonOperatorHelper
    {
        public static bool IsComparisonOperator(string op)
        {
            return Enum.GetNames(typeof(ComparisonOperator)).Any(x => x.Equals(op, StringComparison.CurrentCultureIgnoreCase));
        }

        public static ComparisonOperator GetComparisonOperator(string op)
        {
            if (!IsComparisonOperator(op))
            {
                throw new InvalidExpressionException("Invalid comparison operator: " + op);
            }

            // Parses the exact enum name that matched, e.g. "GT" matches "Gt" and returns
            // ComparisonOperator.Gt; null text matches no name and throws above.
            return (ComparisonOperator) Enum.Parse(
                typeof(ComparisonOperator),
                Enum.GetNames(typeof(ComparisonOperator)).First(x => x.Equals(op, StringComparison.CurrentCultureIgnoreCase)));
        }
    }
}
