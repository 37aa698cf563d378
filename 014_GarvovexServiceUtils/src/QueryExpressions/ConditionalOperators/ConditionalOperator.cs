namespace Garvovex.ServiceUtils.QueryExpressions.ConditionalOperators
{
    /// <summary>
    /// And is the default (0) value of this enum.
    /// </summary>
    public enum ConditionalOperator
    {
        And,
        Or
    }
}
