/*
 * Decides whether an Origin header value is acceptable, given the valid host names and a
 * whitelist.
 */
using System.Collections.Generic;

namespace Proxy.Core.Connection.Validation
{
    public interface IOriginHeaderValueValidator
    {
        bool HasCorrectOrigin(string originHeaderValue, IEnumerable<string> validHostNames, IEnumerable<string> whiteList);
    }
}
