/*
 * Authorization settings: an on switch, role names and the identity header's name.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
    public interface IAuthorizationConfiguration
    {
        bool Enable { get; set; }
        IEnumerable<string> Roles { get; set; }
        string IdentityHeader { get; set; }
    }
}
