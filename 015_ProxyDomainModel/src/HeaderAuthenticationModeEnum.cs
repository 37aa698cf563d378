namespace Proxy.Domain.Model
{
    /// <summary>
    /// Undefined is 3, not 0. An unset value is 0, which reads as NotAllowed, not as Undefined.
    /// </summary>
    public enum HeaderAuthenticationModeEnum
    {
        /// <summary>
        /// Header authentication not allowed.
        /// </summary>
        NotAllowed = 0,

        /// <summary>
        /// Header authentication with static user directory.
        /// </summary>
        StaticUserDirectory = 1,

        /// <summary>
        /// Header authentication with dynamic user directory.
        /// </summary>
        DynamicUserDirectory = 2,

        /// <summary>
        /// Undefined state
        /// </summary>
        Undefined = 3,
    }
}
