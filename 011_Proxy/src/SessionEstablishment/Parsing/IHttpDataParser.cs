/*
 * Declares parsing a connection's HTTP data, which finishes through onComplete or onError instead
 * of returning a value.
 */
using Proxy.Core.Connection;
using System;

namespace Proxy.SessionEstablishment.Parsing
{
    public interface IHttpDataParser
    {
        void Parse(IConnectionData connectionData, Action onComplete, Action<Exception> onError);
    }
}
