/*
 * Internal ContentResult that sends the given message as body text with HTTP status 403 Forbidden.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Garvovex.ServiceUtils.Mvc
{
    internal class ForbidContentResult : ContentResult
    {
        public ForbidContentResult(string message)
        {
            Content = message;
            StatusCode = StatusCodes.Status403Forbidden;
        }
    }
}
