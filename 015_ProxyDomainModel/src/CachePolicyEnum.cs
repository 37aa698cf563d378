namespace Proxy.Domain.Model
{
    /// <summary>
    /// Cache policy for static content files.
    /// </summary>
    public enum CachePolicyEnum
    {
        /// <summary>
        /// Normal caching.
        /// </summary>
        Normal = 0,

        /// <summary>
        /// Caching with must revalidate directive.
        /// </summary>
        MustRevalidate = 1,

        /// <summary>
        /// Private caching.
        /// </summary>
        PrivateNormal = 2,

        /// <summary>
        /// Private caching with must revalidate directive.
        /// </summary>
        PrivateMustRevalidate = 3,

        /// <summary>
        /// No caching.
        /// </summary>
        NoStore = 4,
    }
}
