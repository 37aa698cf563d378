/*
 * Sends HTTP requests through a request delegate supplied by a subclass, logs the outcome and
 * hands failures to the workflow exception strategy. Subclasses call SendAsync with a request and
 * any status codes that should count as acceptable results. Responses that pass the checks are
 * returned to the caller, and any exception raised on the way is logged and rethrown unchanged.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Garvovex.ServiceUtils.Logging;

namespace AppDistributionService.Elastic
{
    abstract class ElasticClientBase
    {
        private readonly Func<IHttpRequest, Task<HttpResponseMessage>> _requestHandler;
        protected ElasticClientBase(Func<IHttpRequest, Task<HttpResponseMessage>> requestHandler)
        {
            _requestHandler = requestHandler;
        }

        private readonly ILogger _logger = LoggingProvider.CreateLogger<ElasticClientBase>();

        /// <summary>
        /// Status codes in ignoreResponseCodes skip the failure path, so the caller gets back a
        /// non-success response (for example a 404) and must check StatusCode itself.
        /// </summary>
        protected async Task<HttpResponseMessage> SendAsync(IHttpRequest request, params HttpStatusCode[] ignoreResponseCodes)
        {
            HttpResponseMessage response;
            try
            {
                response = await _requestHandler(request);
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    // The body is read here only to be logged, and a null read falls back to "{}"
                    // so the log entry still has a value.
                    var responseContent = (await response.Content.ReadAsStringAsync()) ?? "{}";
                    _logger.LogWarning("{statuscode} BadRequest returned when sending {method} request to {requesturi} : {responseContent}", response.StatusCode, response.RequestMessage.Method, response.RequestMessage.RequestUri, responseContent);
                }

                // A 400 response is logged twice, once with its body above and once here, unless
                // 400 is in the ignore list.
                if (!response.IsSuccessStatusCode && !ignoreResponseCodes.Contains(response.StatusCode))
                {
                    _logger.LogWarning("Could not {method} on {requesturi} - Response code: {responseCode} Reason phrase: {reason}", response.RequestMessage.Method, response.RequestMessage.RequestUri, response.StatusCode, response.ReasonPhrase);
                    AppDistributionService.Model.WorkflowExceptionStrategy.ThrowException(response);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception caught sending request to : {uri} Message: {message}", request.RequestUri, e.Message);
                // A bare throw keeps the original stack trace, so exceptions from the delegate and
                // from ThrowException reach the caller unchanged after being logged.
                throw;
            }

            return response;
        }
    }
}
