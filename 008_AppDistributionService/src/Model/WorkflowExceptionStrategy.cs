/*
 * Converts an HTTP response status into an exception. Timeout, throttling and the listed
 * server-side failures raise WorkflowException; every other status goes through
 * EnsureSuccessStatusCode.
 */
using System.Net;
using System.Net.Http;
using AppDistributionService.Exceptions;
using static Garvovex.ServiceUtils.Validation.ValidationExtensions;

namespace AppDistributionService.Model
{
    public static class WorkflowExceptionStrategy
    {
        public static void ThrowException(HttpResponseMessage response)
        {
            switch (response.StatusCode)
            {
                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.TooManyRequests:
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.BadGateway:
                case HttpStatusCode.ServiceUnavailable:
                case HttpStatusCode.GatewayTimeout:
                    // The message does not include the status code, so callers cannot tell which
                    // listed status caused it.
                    throw new WorkflowException("Workflow exception was thrown due to unsuccessful status code.");
                default:
                    // For example, 404 throws HttpRequestException, while any 2xx status returns
                    // without throwing.
                    response.EnsureSuccessStatusCode();
                    break;
            }
        }
    }
}
