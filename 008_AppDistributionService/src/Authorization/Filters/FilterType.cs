namespace AppDistributionService.Authorization.Filters
{
    /// <summary>
    /// One filter can be used for validating different types of resources. Filter types known by this sevice are included in this enum.
    /// </summary>
    public enum FilterType
    {
        /// <summary>
        /// Each value here needs a matching filter in GetFilter, or that call throws.
        /// </summary>
        App
    }
}
