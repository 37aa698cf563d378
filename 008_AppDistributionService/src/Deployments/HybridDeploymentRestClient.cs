/*
 * Wraps an injected HttpClient and issues relative GET requests for one deployment, its token, a
 * deployment list and a license check. The three data calls go through HandleHttpResponse, which
 * logs failures and passes any non-success status outside a per-call ignore list to
 * WorkflowExceptionStrategy. Bodies are parsed as untyped JSON with Newtonsoft. CheckLicense skips
 * the helper and returns a bool instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using AppDistributionService.Exceptions;
using AppDistributionService.Model;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Garvovex.ServiceUtils.Logging;

namespace AppDistributionService.Deployments
{
    public class HybridDeploymentRestClient : IHybridDeploymentRestClient
    {
        private readonly HttpClient _client;
        private readonly ILogger _logger;
        private readonly string _baseAddress;

        /// <summary>
        /// The client must already have BaseAddress set, since reading AbsoluteUri on a null
        /// BaseAddress throws here. The cached address is only used to build log text.
        /// </summary>
        public HybridDeploymentRestClient(HttpClient client)
        {
            _client = client;
            _logger = LoggingProvider.CreateLogger<HybridDeploymentRestClient>();
            _baseAddress = _client.BaseAddress.AbsoluteUri;
        }

        public async Task<dynamic> GetDeployment(string deploymentId)
        {
            var uri = $"deployments/{deploymentId}";
            _logger.LogDebug("Getting deployment from hybrid deployment service with GET: {uri}", uri);

            // NotFound is passed as an ignored code so that a 404 comes back as a response rather
            // than entering the failure branch, and the next line turns it into null.
            var response = await HandleHttpResponse(() => _client.GetAsync(uri), uri, HttpStatusCode.NotFound);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;

            // If the body read yields null, "[]" is parsed instead. The result is an untyped
            // object, not a typed model.
            var content = await response.Content.ReadAsStringAsync() ?? "[]";
            return JsonConvert.DeserializeObject(content);
        }

        public async Task<dynamic> GetToken(string deploymentId)
        {
            var uri = $"deployments/{deploymentId}/token";
            _logger.LogDebug("Getting token from hybrid deployment service with GET: {uri}", uri);

            var response = await HandleHttpResponse(() => _client.GetAsync(uri), uri, HttpStatusCode.NotFound);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;

            var content = await response.Content.ReadAsStringAsync() ?? "[]";
            return JsonConvert.DeserializeObject(content);
        }

        public async Task<List<dynamic>> GetDeployments(int? top = 10000)
        {
            // A null top still builds a query, with an empty value: deployments?top=.
            var uri = $"deployments?top={top}";
            _logger.LogDebug("Getting deployments from hybrid deployment service with GET: {uri}", uri);

            // No codes are ignored here, so any non-success status, including 404, takes the
            // failure branch.
            HttpResponseMessage response = await HandleHttpResponse(() => _client.GetAsync(uri), uri);

            List<dynamic> deployments = JsonConvert.DeserializeObject<List<dynamic>>(await response.Content.ReadAsStringAsync() ?? "[]");

            if (!deployments.Any())
            {
                _logger.LogDebug("Couldn't retrieve deployments from HybridDeploymentService");
            }
            else
            {
                _logger.LogDebug("Retrieved {deployments_Count} deployment(s) from HybridDeploymentService", deployments.Count);
            }

            return deployments;
        }

        public async Task<bool> CheckLicense()
        {
            // This call does not use HandleHttpResponse. A non-success status only logs at debug
            // level and returns false, and an exception from the request reaches the caller
            // without the error log.
            var response = await _client.GetAsync("license");

            // If there is a licensing issue the endpoint will return unauthorized. 
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug(
                    "License check result: uri={request_uri}, statusCode={status_code}, reason={reason_phrase}",
                    response.RequestMessage.RequestUri, response.StatusCode, response.ReasonPhrase);
            }

            return response.IsSuccessStatusCode;
        }

        private async Task<HttpResponseMessage> HandleHttpResponse(Func<Task<HttpResponseMessage>> clientCall, string uri, params HttpStatusCode[] ignoreResponseCodes)
        {
            HttpResponseMessage response;
            try
            {
                response = await clientCall();

                // DS Responds with 400 if a message was not logged for an event. Currently messageSentToClient is the only flag that set to false and by design.
                // Avoid logging error message unnecessarily.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    // A 400 is logged here with its body. Unless it is ignored, it is logged again
                    // by the check below and passed on.
                    var responseContent = await response.Content.ReadAsStringAsync() ?? "{}";
                    _logger.LogWarning("{statuscode} BadRequest returned when sending {method} request to {uri} : {responseContent}",
                        response.StatusCode, response.RequestMessage.Method, response.RequestMessage.RequestUri?.ToString() ?? _baseAddress + uri, responseContent);
                }

                // Example: in GetDeployment a 404 fails IsSuccessStatusCode but is in the ignore
                // list, so it is returned. A 500 is logged and handed to the strategy.
                if (!response.IsSuccessStatusCode && !ignoreResponseCodes.Contains(response.StatusCode))
                {
                    _logger.LogWarning("Could not {method} on {requesturi} - Response code: {responseCode} Reason phrase: {reason}",
                        response.RequestMessage.Method, response.RequestMessage.RequestUri, response.StatusCode, response.ReasonPhrase);

                    WorkflowExceptionStrategy.ThrowException(response);
                }
            }
            catch (WorkflowException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Logs the base address joined with the relative path, then rethrows with the
                // original stack.
                _logger.LogError(e, "Exception caught sending request to : " + _baseAddress + uri);
                throw;
            }

            return response;
        }
    }
}
