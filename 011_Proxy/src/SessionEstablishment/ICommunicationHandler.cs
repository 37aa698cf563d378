/*
 * Declares opening communication for a connection, which reports success through onComplete or
 * passes the Exception to onError.
 */
using Proxy.Core.Connection;
using System;

namespace Proxy.SessionEstablishment
{
    public interface ICommunicationHandler
    {
        void OpenCommunication(IConnectionData connectionData, Action onComplete, Action<Exception> onError);
    }
}
