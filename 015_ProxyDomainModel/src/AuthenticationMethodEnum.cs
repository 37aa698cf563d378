namespace Proxy.Domain.Model
{
    /// <summary>
    /// Authentication method.
    /// </summary>
    public enum AuthenticationMethodEnum
    {
        /// <summary>
        /// Ticket authentication.
        /// </summary>
        Ticket = 0,

        /// <summary>
        /// Header authentication with static user directory.
        /// </summary>
        HeaderStaticUserDirectory = 1,

        /// <summary>
        /// Header authentication with dynamic user directory.
        /// </summary>
        HeaderDynamicUserDirectory = 2,

        /// <summary>
        /// Security Assertion Markup Language authentication.
        /// </summary>
        SAML = 3,

        /// <summary>
        /// JSON Web token authentication.
        /// </summary>
        JWT = 4,
    }
}
