/*
 * Thrown by the middleware when the anti-forgery key check fails.
 */
using System;

namespace Garvovex.ServiceUtils.Security.AntiForgery
{
    public class AntiForgeryException : Exception
    {
        public AntiForgeryException(string message) : base(message) { }
    }
}
