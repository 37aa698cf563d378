/*
 * Immutable pair of a virtual proxy and its session data; the constructor rejects a null for
 * either, so both properties are always set.
 */
using System;
using SessionLogic;
using Proxy.Settings;

namespace Proxy.SessionEstablishment.Session
{
    public class MetaSessionData
    {
        public IVirtualProxy VirtualProxy { get; }
        public SessionData Session { get; }

        public MetaSessionData(IVirtualProxy virtualProxy, SessionData session)
        {
            VirtualProxy = virtualProxy ?? throw new ArgumentNullException(nameof(virtualProxy));
            Session = session ?? throw new ArgumentNullException(nameof(session));
        }
    }
}
