/*
 * Declares a disposable check that takes a Request and a cookie session id and returns a burst
 * flag.
 */
using Proxy.Core.Connection;
using System;

namespace Proxy.SessionEstablishment
{
    public interface IInvalidSessionCache : IDisposable
    {
        bool IsRequestBurst(Request request, string cookieSessionId);
    }
}
