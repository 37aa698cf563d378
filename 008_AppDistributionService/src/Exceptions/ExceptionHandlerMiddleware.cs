using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Security.AntiForgery;
using Logger = Microsoft.Extensions.Logging.ILogger;

namespace AppDistributionService.Exceptions
{
    /// <summary>
    /// Http Middleware for handling exceptions that escape from the Controller layer.
    /// </summary>
    public class ExceptionHandlerMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly Logger _logger;

        public ExceptionHandlerMiddleware(RequestDelegate next)
        {
            _logger = LoggingProvider.CreateLogger<ExceptionHandlerMiddleware>();
            _next = next;
        }

        public async Task InvokeAsync(HttpContext httpContext)
        {
            try
            {
                await _next(httpContext);
            }
            catch (AntiForgeryException)
            {
                // The exception is swallowed here, so the pipeline sees a completed request; only
                // the status code marks the failure, and nothing is written to the body.
                _logger.LogError("Anti-forgery validation failed.");
                httpContext.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and swallowed, and a response not yet started is
                // marked as a server error.
                _logger.LogError($"Something went wrong: {ex.Message}", ex);
                if (!httpContext.Response.HasStarted)
                {
                    httpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
            }
        }
    }
}
