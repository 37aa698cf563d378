/*
 * ObjectResult that writes its value with HTTP status 409 Conflict.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Garvovex.ServiceUtils.Mvc
{
    public class ConflictObjectResult : ObjectResult
    {
        public ConflictObjectResult(object value) : base(value)
        {
            StatusCode = StatusCodes.Status409Conflict;
        }
    }
}
