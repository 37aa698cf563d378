/*
 * Reports whether an exception, or any exception down its InnerException chain, is a
 * SocketException, checking one level per recursive call.
 */
using System;
using System.Net.Sockets;

namespace Garvovex.ServiceUtils.Extensions
{
    public static class ExceptionExtensions
    {
        public static bool IsNetworkError(this Exception ex)
        {
            if (ex is SocketException)
            {
                return true;
            }

            return ex.InnerException != null && ex.InnerException.IsNetworkError();
        }
    }
}
