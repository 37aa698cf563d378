using System;
using System.Collections.Generic;
using System.Linq;

namespace Proxy.Util
{
    internal static class HostNameWhitelistValidator
    {
        /// <summary>True when the host is one of this machine's names or addresses, or a white-listed host or a
        /// sub-domain of one (case-insensitive).</summary>
        public static bool IsValidHostNameOrIp(string host, IEnumerable<string> validHostNames, IEnumerable<string> whiteList)
        {
            if (string.IsNullOrEmpty(host)) return false;
            host = host.Trim('[', ']');
            bool Same(string name) => string.Equals(host, name?.Trim('[', ']'), StringComparison.OrdinalIgnoreCase);
            return (validHostNames ?? Enumerable.Empty<string>()).Any(Same) ||
                   (whiteList ?? Enumerable.Empty<string>()).Where(w => !string.IsNullOrEmpty(w))
                       .Any(w => Same(w) || host.EndsWith("." + w.TrimStart('.'), StringComparison.OrdinalIgnoreCase));
        }
    }
}
