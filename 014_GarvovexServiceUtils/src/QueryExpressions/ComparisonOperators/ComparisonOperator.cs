namespace Garvovex.ServiceUtils.QueryExpressions.ComparisonOperators
{
    /// <summary>
    /// Filter comparisons: equal, not equal, starts with, ends with, substring of (contains),
    /// greater, greater or equal, less, less or equal.
    /// </summary>
    public enum ComparisonOperator
    {
        Eq,
        Ne,
        Sw,
        Ew,
        So,
        Gt,
        Ge,
        Lt,
        Le
    }
}
