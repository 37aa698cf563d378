/*
 * Maps an HTTP response to an exception: status codes listed below raise WorkflowException, other
 * failures raise the standard HttpRequestException, and successful responses pass through.
 */
using QdcCatalogService.Exceptions;
using System.Net;
using System.Net.Http;

namespace QdcCatalogService.Model
{
    public static class WorkflowExceptionStrategy
    {
        public static void ThrowException(HttpResponseMessage response)
        {
            switch (response.StatusCode)
            {
                // Timeout, throttling and server or gateway error codes share one
                // WorkflowException; for example 503 throws it while 404 falls to the default
                // branch.
                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.TooManyRequests:
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.BadGateway:
                case HttpStatusCode.ServiceUnavailable:
                case HttpStatusCode.GatewayTimeout:
                    throw new WorkflowException($"Workflow exception was thrown due to unsuccessful status code.");
                default:
                    response.EnsureSuccessStatusCode();
                    break;
            }
        }
    }
}
