/*
 * Wraps one HttpClient to call the QRS endpoints for apps, exports, thumbnails, rule evaluation
 * and notification subscriptions. Each method builds a relative URI with QueryHelper.CreateUri
 * from a path and the shared query parameters, sends it through HandleHttpResponse, then reads the
 * body as JSON, a stream or bytes. HandleHttpResponse lets each call name failure statuses to hand
 * back instead of raising, which is how the lookup and delete methods turn a 404 into null or a
 * quiet return. SetHeaders passes headers to the shared client and returns this instance for
 * chaining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AppDistributionService.Configurations;
using AppDistributionService.Model;
using AppDistributionService.Notifications;
using AppDistributionService.Notifications.Model;
using AppDistributionService.Sense.Model;
using AppDistributionService.Sense.Model.RuleBasedAppDistribution.Request;
using AppDistributionService.Sense.Model.RuleBasedAppDistribution.Response;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Garvovex.ServiceUtils.Http;
using Garvovex.ServiceUtils.Http.Extensions;
using Garvovex.ServiceUtils.Logging;

namespace AppDistributionService.Sense
{
    public class QrsRestClient : IQrsRestClient, IDisposable, INotificationRestClient
    {
        /// <summary>
        /// Query parameters shared by every request, mapping the xrf key parameter name to a fixed
        /// value. It is only read: GetExportTicket copies it before adding its own entry, so this
        /// static instance stays unchanged across calls and instances.
        /// </summary>
        private static readonly Dictionary<string, string> _defaultParameters = new Dictionary<string, string>()
        {
            { GARVOVEX_SENSE_XRF_PARAMETER, XRF_VALUE }
        };

        /// <summary>
        /// Compile-time constants, so they already hold their values when the static dictionary
        /// above is built.
        /// </summary>
        private const string XRF_VALUE = "ichbineinberlinR";
        private const string GARVOVEX_SENSE_XRF_PARAMETER = "xrfkey";

        private readonly HttpClient _client;
        private readonly ILogger _logger;
        /// <summary>
        /// Absolute base address, used only to print the full request address when a call throws.
        /// </summary>
        private readonly string _baseAddress;
        private readonly FeatureFlags _featureFlags;

        /// <summary>
        /// The client must have BaseAddress set, since its absolute URI is read here and the
        /// relative request paths are resolved against it.
        /// </summary>
        public QrsRestClient(HttpClient client, FeatureFlags featureFlags)
        {
            _client = client;
            _logger = LoggingProvider.CreateLogger<QrsRestClient>();
            _baseAddress = _client.BaseAddress.AbsoluteUri;
            _featureFlags = featureFlags;
        }

        public IQrsRestClient SetHeaders(IDictionary<string, string> headers)
        {
            // Logs each header before handing the whole set to the client.
            foreach (var header in headers)
            {
                _logger.LogDebug("QrsRestClient: Set {0} header to {1}", header.Key, header.Value);
            }
            _client.AddHeaders(headers);
            return this;
        }

        public async Task<IEnumerable<dynamic>> GetAllApps()
        {
            // No ignored statuses, so any non-success response takes the failure path; the body is
            // a JSON array read into dynamic items.
            var uri = QueryHelper.CreateUri("app", _defaultParameters);

            _logger.LogDebug("Get all apps from QRS with GET: {uri}", uri);

            var response = await HandleHttpResponse(() => _client.GetAsync(uri), uri);

            var responseJson = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<IEnumerable<dynamic>>(responseJson);
        }

        public async Task<dynamic> GetAppById(Guid appId)
        {
            var uri = QueryHelper.CreateUri($"app/{appId}", _defaultParameters);

            _logger.LogDebug("Get app with id {appId} from QRS with GET: {uri}", appId, uri);

            // NotFound is handed back instead of raised, so a missing app yields null rather than
            // an exception.
            var response = await HandleHttpResponse(() => _client.GetAsync(uri), uri, System.Net.HttpStatusCode.NotFound);

            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }

            var responseJson = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<dynamic>(responseJson);
        }

        public async Task Delete(Guid appId)
        {
            var uri = QueryHelper.CreateUri($"app/{appId}", _defaultParameters);

            _logger.LogDebug("Delete app with id {appId} from QRS with DELETE: {uri}", appId, uri);

            // NotFound is tolerated, so deleting an app that is already gone returns quietly;
            // other failures still raise.
            await HandleHttpResponse(() => _client.DeleteAsync(uri), uri, System.Net.HttpStatusCode.NotFound);
        }

        public async Task<dynamic> GetExportTicket(Guid appId)
        {
            // A fresh GUID per call serves as the ticket id in the path.
            var ticket = Guid.NewGuid();

            // Copies the shared parameters so adding exportScope, taken from the feature flags,
            // leaves the static dictionary untouched.
            var parameters = new Dictionary<string, string>(_defaultParameters)
            {
                { "exportScope", _featureFlags.ExportScope }
            };

            var uri = QueryHelper.CreateUri($"app/{appId}/export/{ticket}", parameters);

            _logger.LogDebug("Get Export ticket with id {ticket} for app with id {appId} from QRS with POST: {uri}",
                ticket, appId, uri);

            // POST with no body; the ticket details come back as JSON.
            var response = await HandleHttpResponse(() => _client.PostAsync(uri, null), uri);

            var responseJson = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<dynamic>(responseJson);
        }

        public async Task<System.IO.Stream> DownloadExport(string downloadPath)
        {
            // The leading .. makes downloadPath relative to the parent of the base path when
            // resolved, e.g. base path /a/b/ with downloadPath /c resolves to /a/c.
            var uri = QueryHelper.CreateUri(".." + downloadPath, _defaultParameters);

            _logger.LogDebug("Download app from QRS with GET: {uri} ", uri);

            // ResponseHeadersRead returns once headers arrive, so the export is streamed to the
            // caller instead of buffered; the caller owns the returned stream.
            var response = await HandleHttpResponse(() => _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead), uri);

            return await response.Content.ReadAsStreamAsync();
        }

        public async Task<ThumbnailEntity> GetThumbnail(Guid appId, string path)
        {
            // Same parent-relative resolution as DownloadExport, but the slash is added here, so
            // path is joined without a leading slash.
            var uri = QueryHelper.CreateUri("../" + path, _defaultParameters);

            _logger.LogDebug("Get thumbnail with path {uri} for app with id {appId} from QRS with GET: {uri} ", uri, appId, uri);

            // A missing thumbnail is a normal case: NotFound is handed back and turned into null
            // below.
            var response = await HandleHttpResponse(() => _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead), uri, HttpStatusCode.NotFound);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogInformation($"Thumbnail for app {appId} could not be found");
                return null;
            }

            // The whole body is read into memory despite ResponseHeadersRead, and the response's
            // Content-Type is kept with it.
            var thumbnail = new ThumbnailEntity
            {
                ContentType = response.Content.Headers.ContentType,
                Image = await response.Content.ReadAsByteArrayAsync()
            };

            return thumbnail;
        }

        public async Task<SecurityRulesEvaluationResponse> EvaluateSecurityRules(SecurityRulesEvaluationRequest request)
        {
            // Serialized once; the same JSON string is both logged and sent.
            var json = JsonConvert.SerializeObject(request);

            var uri = QueryHelper.CreateUri("systemrule/security/evaluatebyid", _defaultParameters);

            _logger.LogDebug("Evaluate security policy with from QRS with POST: {uri}", uri);
            _logger.LogDebug("Payload to QRS for security policy eval: {json}", json);

            // The content is disposed when the block ends, after the response body has been read.
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                var response = await HandleHttpResponse(() => _client.PostAsync(uri, content), uri);

                var responseContent = await response.Content.ReadAsStringAsync();

                _logger.LogDebug("Response from QRS for security policy eval: ", responseContent);

                return JsonConvert.DeserializeObject<SecurityRulesEvaluationResponse>(responseContent);
            }
        }

        public async Task<DistributionRulesEvaluationResponses> EvaluateDistributionRules(DistributionRulesEvaluationRequest request)
        {
            // A null request throws ArgumentNullException before the subjects check below.
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // A request with no subjects throws here, so nothing is sent for an empty evaluation.
            if (!request.Subjects.Any())
            {
                _logger.LogError("EvaluationRequest is null or have no defined deployments");
                throw new Exception("Request is empty or missing deployments, Can't continue");
            }

            var json = JsonConvert.SerializeObject(request);

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                var uri = QueryHelper.CreateUri("systemrule/generic/evaluate", _defaultParameters);

                _logger.LogDebug("Evaluate distribution policy from QRS with POST: {uri}", uri);
                _logger.LogDebug("Payload to QRS for distribution policy eval: {json}", json);

                var response = await HandleHttpResponse(() => _client.PostAsync(uri, content), uri);
                var responseContent = await response.Content.ReadAsStringAsync();

                _logger.LogDebug("Response from QRS for distribution policy eval: {response}", responseContent);

                // The reply is a JSON array, one item per evaluationId, deserialized straight into
                // the list type.
                return JsonConvert.DeserializeObject<DistributionRulesEvaluationResponses>(responseContent);
            }
        }

        /// <summary>
        /// Registers the subscription and returns the value field of the JSON reply, converted to
        /// string at runtime through dynamic.
        /// </summary>
        public async Task<string> AddSubscription(Subscription subscription)
        {
            var json = JsonConvert.SerializeObject(subscription);

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                _logger.LogInformation("Adding subscription for {ServiceName} with topic {topic}", subscription.ServiceName, subscription.Topic);

                var uri = QueryHelper.CreateUri("notification/mq", _defaultParameters);
                var response = await HandleHttpResponse(() => _client.PostAsync(uri, content), uri);
                var responseJson = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<dynamic>(responseJson);

                return result.value;
            }
        }

        public async Task<bool> PingSubscription(string id)
        {
            var uri = QueryHelper.CreateUri($"notification/mq/{id}", _defaultParameters);

            // Posts an empty body to the subscription id and returns the reply's value field as a
            // bool.
            var response = await HandleHttpResponse(() => _client.PostAsync(uri, new StringContent(string.Empty)), uri);
            var responseJson = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<dynamic>(responseJson);

            return result.value;
        }

        public async Task DeleteSubscription(string id)
        {
            var uri = QueryHelper.CreateUri($"notification/mq/{id}", _defaultParameters);

            // No ignored statuses, so unlike deleting an app, a 404 here goes through the failure
            // path.
            await HandleHttpResponse(() => _client.DeleteAsync(uri), uri);
        }

        public void Dispose()
        {
            // Disposes the client it was given, so that client belongs to this instance from
            // construction on.
            _client?.Dispose();
        }

        /// <summary>
        /// Runs the call and throws through WorkflowExceptionStrategy for any non-success status
        /// not listed in ignoreResponseCodes. Listed statuses are returned for the caller to check.
        /// Any exception is logged with the full address and rethrown.
        /// </summary>
        private async Task<HttpResponseMessage> HandleHttpResponse(
            Func<Task<HttpResponseMessage>> clientCall, string uri,
            params HttpStatusCode[] ignoreResponseCodes)
        {
            HttpResponseMessage response;
            try
            {
                response = await clientCall();
                // A 400 body is logged first for diagnosis; the check below still applies, so a
                // 400 raises unless the caller listed it.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    var responseContent = await response.Content.ReadAsStringAsync() ?? "{}";
                    _logger.LogWarning("{statusCode} BadRequest returned when sending {method} request to {requestUri} : {responseContent}",
                        response.StatusCode,
                        response.RequestMessage.Method,
                        response.RequestMessage.RequestUri,
                        responseContent);
                }
                // E.g. GetAppById lists NotFound, so a 404 skips this block and is returned, while
                // a 500 is logged and handed to WorkflowExceptionStrategy.
                if (!response.IsSuccessStatusCode && !ignoreResponseCodes.Contains(response.StatusCode))
                {
                    _logger.LogWarning(
                        "Could not {method} on {requestUri} - Response code: {responseCode} Reason phrase: {reason}",
                        response.RequestMessage.Method,
                        response.RequestMessage.RequestUri,
                        response.StatusCode,
                        response.ReasonPhrase);

                    WorkflowExceptionStrategy.ThrowException(response);
                }
            }
            catch (Exception e)
            {
                // Catches transport errors and anything raised above, including from the strategy,
                // logs them with the base address prefixed to the relative uri, and rethrows
                // unchanged.
                _logger.LogError(e, "Exception caught sending request to : {uri} Message: {message}",
                    _baseAddress + uri, e.Message);
                throw;
            }

            // The response is returned undisposed; callers read its content afterwards.
            return response;
        }
    }
}
