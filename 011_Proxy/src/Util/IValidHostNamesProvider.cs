/*
 * Declares a parameterless call that returns a sequence of host-name strings.
 */
using System.Collections.Generic;

namespace Proxy.Util
{
    public interface IValidHostNamesProvider
    {
        IEnumerable<string> GetValidHostNames();
    }
}
