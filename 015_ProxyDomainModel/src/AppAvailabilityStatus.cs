namespace Proxy.Domain.Model
{
    /// <summary>
    /// App availability status.
    /// </summary>
    public enum AppAvailabilityStatus
    {
        /// <summary>
        /// App availability check not applicable.
        /// </summary>
        NotApplicable = 0,

        /// <summary>
        /// App is available.
        /// </summary>
        Available = 1,

        /// <summary>
        /// No active route.
        /// </summary>
        NoActiveRoute = 2,

        /// <summary>
        /// No route is configured.
        /// </summary>
        NoConfiguredRoute = 3,

        /// <summary>
        /// Not yet synced.
        /// </summary>
        NotSynced = 4,

        /// <summary>
        /// Not migrated.
        /// </summary>
        NotMigrated = 5,
    }
}
