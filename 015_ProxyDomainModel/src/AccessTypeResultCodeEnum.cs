namespace Proxy.Domain.Model
{
    public enum AccessTypeResultCodeEnum
    {
        /// <summary>
        /// Ok is 0, so an unset result reads as Ok. The other codes follow in declaration order and
        /// must stay in place.
        /// </summary>
        Ok,

        UnknownUser,

        LicenseNotAvailable,

        NoAvailableAccessType,

        NoAvailableAccessTypePendingUserSync,

        /// <summary>
        /// Parallel session limit exceeded.
        /// </summary>
        MaxParallelSessionsExceeded,

        /// <summary>
        /// Too many user assignments
        /// </summary>
        ExcessAssignment,
        // members the proxy (011) uses
        LoginAccessDenied,
        UserDSingleAccessType,
        NoCalAvailable,
        Unknown,
        ConcurrentAccessServiceFailure
    }
}
