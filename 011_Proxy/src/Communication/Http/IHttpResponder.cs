/*
 * Writes HTTP responses to a connection. A response can be plain content with a status, reason
 * phrase and content type, an error page built from an exception or an error code, or a logout
 * page. Each send finishes through onComplete or onError. GetErrorPage returns the page text and
 * passes the message out through an out parameter.
 */
using System;
using Proxy.Core.Connection;

namespace Proxy.Communication.Http
{
    public interface IHttpResponder
    {
        void SendResponse(IConnectionData connectionData, int statusCode, string reasonPhrase, string contentType, byte[] content, Action onComplete, Action<Exception> onError);
        void SendErrorResponse(IConnectionData connectionData, Exception exception, Action onComplete, Action<Exception> onError, string errorPage = null);
        void SendErrorResponse(IConnectionData connectionData, int errorCode, Func<string> lazyLocalizedMessage, Action onComplete, Action<Exception> onError, string errorPage = null);
        string GetErrorPage(int errorCode, Func<string> lazyLocalizedMessage, out string errorMessage, string errorPage = null);
        void SendLogoutResponse(IConnectionData connectionData, Action onComplete, Action<Exception> onError, string logoutPage = null);
    }
}
