/*
 * Declares four response paths for a connection, each reporting through onComplete or onError:
 * forwarding to internal authentication, redirecting to authentication, and sending a temporary or
 * permanent redirect.
 */
using Proxy.Core.Connection;
using System;

namespace Proxy.SessionEstablishment
{
    public interface IRedirectionHandler
    {
        void ForwardToInternalAuthentication(IConnectionData connectionData, Action onComplete, Action<Exception> onError);
        void RedirectToAuthentication(IConnectionData connectionData, Action onComplete, Action<Exception> onError);
        /// <summary>
        /// targetUri is optional and defaults to null for both the temporary and the permanent
        /// redirect.
        /// </summary>
        void SendTemporaryRedirect(IConnectionData connectionData, Action onComplete, Action<Exception> onError, Uri targetUri = null);
        void SendPermanentRedirect(IConnectionData connectionData, Action onComplete, Action<Exception> onError, Uri targetUri = null);
    }
}
