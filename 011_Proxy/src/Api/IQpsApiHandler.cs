/*
 * Splits API handling into two steps. FindMatchingRestMethod picks a route instance for the
 * connection, and HandleRequest then runs that instance.
 */
using System;
using Proxy.Core.Connection;

namespace Proxy.Api
{
    public interface IQpsApiHandler
    {
        bool FindMatchingRestMethod(IConnectionData connectionData, out IRestMethodInstance result, Action onComplete, Action<Exception> onError);
        void HandleRequest(IConnectionData connectionData, IRestMethodInstance restMethodInstance, Action onComplete, Action<Exception> onError);
    }
}
