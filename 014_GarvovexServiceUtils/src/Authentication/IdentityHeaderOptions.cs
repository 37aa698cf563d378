using Microsoft.AspNetCore.Authentication;

namespace Garvovex.ServiceUtils.Authentication
{
    /// <summary>
    /// Authentication by a header that a trusted front (proxy) sets to the caller's identity.
    /// </summary>
    public class IdentityHeaderOptions : AuthenticationSchemeOptions
    {
        public const string AuthenticationScheme = "IdentityHeader";

        public string HeaderName { get; set; }

        /// <summary>
        /// Logs each identity taken from the header.
        /// </summary>
        public bool EnableDebugMode { get; set; }
    }
}
