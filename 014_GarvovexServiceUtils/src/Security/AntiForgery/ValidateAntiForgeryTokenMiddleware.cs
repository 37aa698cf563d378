/*
 * Checks each request before passing it on. The X-Garvovex-XrfKey header and the xrfkey query
 * parameter must both be present, the header must not be blank, and the two must be equal.
 * Otherwise AntiForgeryException is thrown and the next delegate never runs.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Garvovex.ServiceUtils.Security.AntiForgery
{
    internal class ValidateAntiForgeryTokenMiddleware
    {
        private const string XSRF_HEADER = "X-Garvovex-XrfKey";
        private const string XSRF_QUERY_PARAMETER = "xrfkey";

        private readonly RequestDelegate _next;

        public ValidateAntiForgeryTokenMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            ValidateRequest(context);

            await _next(context);
        }

        private static void ValidateRequest(HttpContext context)
        {
            // StringValues comparison is element-wise, so repeated header or query values must
            // match in count and order.
            if (!context.Request.Headers.TryGetValue(XSRF_HEADER, out StringValues xrfHeaderValue)
                || !context.Request.Query.TryGetValue(XSRF_QUERY_PARAMETER, out StringValues xrfQueryValue)
                || string.IsNullOrWhiteSpace(xrfHeaderValue)
                || xrfHeaderValue != xrfQueryValue)
            {
                throw new AntiForgeryException("Anti-forgery validation failed!");
            }
        }
    }
}
