/*
 * Settable holder for authorization settings: an enable switch, role names and an identity header
 * name.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
    public class AuthorizationConfiguration : IAuthorizationConfiguration
    {
        public bool Enable { get; set; }
        public IEnumerable<string> Roles { get; set; }
        public string IdentityHeader { get; set; }
    }
}
