/*
 * Maps operator text to ConditionalOperator by matching enum names case-insensitively;
 * GetConditionalOperator rejects unknown text with InvalidExpressionException.
 */
using System;
using System.Data;
using System.Linq;

namespace Garvovex.ServiceUtils.QueryExpressions.ConditionalOperators
{
    internal static class ConditionalOperatorHelper
    {
        public static ConditionalOperator GetConditionalOperator(string op)
        {
            if (!IsConditionalOperator(op))
            {
                throw new InvalidExpressionException("Invalid conditional operator: " + op);
            }

            // Parses the exact enum name that matched, e.g. "OR" returns ConditionalOperator.Or;
            // null text matches no name and throws above.
            return (ConditionalOperator) Enum.Parse(
                typeof(ConditionalOperator),
                Enum.GetNames(typeof(ConditionalOperator)).First(x => x.Equals(op, StringComparison.CurrentCultureIgnoreCase)));
        }

        public static bool IsConditionalOperator(string op)
        {
            return Enum.GetNames(typeof(ConditionalOperator)).Any(x => x.Equals(op, StringComparison.CurrentCultureIgnoreCase));
        }
    }
}
