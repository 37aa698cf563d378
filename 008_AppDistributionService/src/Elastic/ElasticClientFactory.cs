using System;
using System.Net.Http;
using System.Threading.Tasks;
using AppDistributionService.Elastic.Collections;
using AppDistributionService.Elastic.Engine;
using AppDistributionService.Elastic.Tus;
using AppDistributionService.Deployments;
using AppDistributionService.Deployments.OAuth;
using Microsoft.Extensions.Logging;
using Polly;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Extensions;
using Garvovex.ServiceUtils.Http.Extensions;
using Garvovex.ServiceUtils.Http.Handlers;


namespace AppDistributionService.Elastic
{
    /// <summary>
    /// Builds one REST client per deployment, each with its own HTTP clients, request handlers and
    /// upload client, so parallel uploads to different deployments share no client state.
    /// </summary>
    internal class ElasticClientFactory : IElasticClientFactory
    {
        private readonly IElasticConfiguration _config;
        private readonly ITempContentConfiguration _tempContentConfig;
        private readonly IEngineUploadConfiguration _engineUploadConfig;
        private readonly IHttpClientFactory _factory;
        private readonly ITusHttpClientFactory _tusFactory;
        private readonly IAuthenticationTokenProvider _authenticationTokenProvider;
        private readonly IHybridDeploymentRestClient _hybridDeploymentClient;
        private readonly ILogger<ElasticClientFactory> _logger;

        /// <summary>
        /// Stays null unless the token provider caches tokens; the request handlers only wrap it
        /// around the configured policy when it is set.
        /// </summary>
        private readonly IAsyncPolicy<HttpResponseMessage> _unauthorizedRetryPolicy;

        public ElasticClientFactory(
            IElasticConfiguration config,
            IAuthenticationTokenProvider tokenProvider,
            IHybridDeploymentRestClient hybridDeploymentClient,
            IHttpClientFactory factory,
            ITusHttpClientFactory tusFactory,
            ITempContentConfiguration tempContentConfig,
            IEngineUploadConfiguration engineUploadConfig)
        {
            _tusFactory = tusFactory ?? throw new ArgumentNullException(nameof(tusFactory));
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _tempContentConfig = tempContentConfig ?? throw new ArgumentNullException(nameof(tempContentConfig));
            _engineUploadConfig = engineUploadConfig ?? throw new ArgumentNullException(nameof(engineUploadConfig));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _authenticationTokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
            _hybridDeploymentClient = hybridDeploymentClient ?? throw new ArgumentNullException(nameof(hybridDeploymentClient));
            _logger = LoggingProvider.CreateLogger<ElasticClientFactory>();

            // Only a caching provider can hand out a stale token, so only then is a 401 worth
            // retrying after clearing the cache.
            if (tokenProvider is CachingAuthenticationTokenProvider cache)
            {
                //On unauthorized reset the token and invalidate the cache
                _unauthorizedRetryPolicy = Policy.HandleResult<HttpResponseMessage>(response => response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    .RetryAsync((exception, retryCount) =>
                    {
                        // Clearing the cache makes the retried attempt fetch a fresh token, since
                        // the token is read inside the executed delegate.
                        cache.Reset();
                    });
            }
        }

        public async Task<IElasticRestClient> CreateClient(string deploymentId)
        {
            // Whitespace-only ids are rejected as well, though the exception type says null.
            if (string.IsNullOrWhiteSpace(deploymentId))
                throw new ArgumentNullException(nameof(deploymentId));

            // The lookup runs before any client is built, so a failed lookup builds nothing.
            string serviceUrl = await GetServiceUri(deploymentId);

            IElasticRestClient elasticRestClient = new ElasticRestClient();

            elasticRestClient.Collections = new CollectionsClient(CreateRequestHandler(deploymentId, serviceUrl, _config));

            // Engine uploads get their own timeout and retry settings, while other engine calls
            // use the general configuration.
            var engineUploadRequestHandler = CreateRequestHandler(deploymentId, serviceUrl, _engineUploadConfig);
            var engineOtherRequestHandler = CreateRequestHandler(deploymentId, serviceUrl, _config);
            elasticRestClient.Engine = new EngineClient(engineOtherRequestHandler, engineUploadRequestHandler);

            //The app service used to be a http client passed by reference in the buildup and contained lazy created clients as member variables.
            //Since the lifetime policy was singleton the same instance would be used multiple times.
            //This is not the case when the engine service is provided by a human service and you wish to "upload" several apps in parallel.
            //Could be improved further by connecting multiple upload sessions into one large connection, buffer chunks and so on more.
            //This is just a little bit better since there is no longer any impact with concurring http clients, while I/O issue is still present.
            //Nevertheless it's better than before and assures no bad usage can arise with multithreaded calls added in the future.
            ITusClient tusClient = CreateTusClient(deploymentId, serviceUrl, _tempContentConfig);
            elasticRestClient.TempContent = new TempContentClient(tusClient);
            return elasticRestClient;
        }

        /// <summary>
        /// Each call creates a fresh HttpClient with its own base address and timeout, so different
        /// configurations never change a shared client.
        /// </summary>
        private Func<IHttpRequest, Task<HttpResponseMessage>> CreateRequestHandler(
            string deploymentId,
            string serviceUrl,
            IElasticConfiguration config)
        {
            if (deploymentId == null)
            {
                throw new ArgumentNullException(nameof(deploymentId));
            }

            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            HttpClient httpClient = _factory.CreateClient<IElasticRestClient>();
            httpClient.SetBaseAddress(serviceUrl);

            httpClient.Timeout = TimeSpan.FromSeconds(config.TimeOutInSeconds);

            return httpRequest =>
            {

                // The policy is built per request, so each call starts with its own retry state.
                var policy = config.RetryPolicy.CreateRetryPolicy();

                if (_unauthorizedRetryPolicy != null)
                {
                    //If the token provider caches tokens, wrap with the unauthorized retry policy.
                    policy = _unauthorizedRetryPolicy.WrapAsync(policy);
                }

                return policy.ExecuteAsync(async () =>
                {
                    // The message is rebuilt on every attempt because an HttpRequestMessage cannot
                    // be sent twice, and the token is fetched again after a reset.
                    HttpRequestMessage request = await httpRequest.ToHttpRequestMessageAsync();
                    DeploymentAuthenticationToken token = await _authenticationTokenProvider.GetToken(deploymentId);
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.AccessToken);
                    return await httpClient.SendAsync(request);
                });
            };
        }

        private ITusClient CreateTusClient(
          string deploymentId,
          string serviceUrl,
          IElasticConfiguration config)
        {
            var tusHttpClient = _tusFactory.CreateClient();
            // Requests that opt out of retry skip every policy, including the 401 token refresh.
            return new TusClient((tusHttpRequest, retry, additionalAction, additionalStatuses) =>
            {
                if (!retry)
                {
                    return PerformRequestMethod(tusHttpClient);
                }

                var policy = config.RetryPolicy.CreateRetryPolicy<TusHttpResponse, TusException>(additionalAction, additionalStatuses);

                if (_authenticationTokenProvider is CachingAuthenticationTokenProvider cache)
                {
                    //On unauthorized reset the token and invalidate the cache
                    var unauthorizedPolicy = Policy.Handle<TusException>(exception => exception.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        .RetryAsync(async (exception, retryCount) =>
                        {
                            cache.Reset();
                            // The extra action also runs before a 401 retry, so the caller can
                            // restore state before the request is repeated.
                            if (additionalAction != null)
                            {
                                await additionalAction();
                            }
                        });
                    // Wrapping order is network-error, then unauthorized, then the configured
                    // policy, from outermost to innermost.
                    policy = unauthorizedPolicy.WrapAsync(policy);
                }

                // Only network errors get exponential back-off, using the same maximum and base
                // delay as the configured policy.
                var networkErrorPolicy = ExponentialBackOffRetryPolicy.Create<TusException>(
                    config.RetryPolicy.MaxRetries,
                    config.RetryPolicy.RetryTimeMs,
                    exception => exception.IsNetworkError(),
                    async (exception, sleepDuration, retryCount, maxRetryCount) =>
                    {
                        _logger.LogInformation("Retry Network error attempt {retryCount}/{maxRetryCount}. Response: {result}.", retryCount, maxRetryCount, exception.Message);
                        if (additionalAction != null)
                        {
                            await additionalAction();
                        }
                    });
                policy = networkErrorPolicy.WrapAsync(policy);

                return policy.ExecuteAsync(() => PerformRequestMethod(tusHttpClient));


                // This method is a local version of a delegate used in TusClient to perform requests.
                // All TUS requests included refreshing the authentication token in case of unauthorized requests to increase the chances that request would be successful.
                async Task<TusHttpResponse> PerformRequestMethod(ITusHttpClient client)
                {
                    DeploymentAuthenticationToken token = await _authenticationTokenProvider.GetToken(deploymentId);
                    // The old header is removed first, so a retried request carries exactly one
                    // bearer token.
                    tusHttpRequest.Headers.Remove("Authorization");
                    tusHttpRequest.Headers.Add("Authorization", new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.AccessToken).ToString());
                    return await client.PerformRequestAsync(tusHttpRequest);
                }
            })
            {
                // A trailing slash is ensured so relative paths resolve under the service path
                // rather than replacing its last segment.
                BaseAddress = new UriBuilder(serviceUrl + (serviceUrl.EndsWith("/") ? string.Empty : "/")).Uri
            };
        }

        private async Task<string> GetServiceUri(string deploymentId)
        {
            try
            {
                dynamic deployment = await _hybridDeploymentClient.GetDeployment(deploymentId);
                // Read dynamically, so a deployment without serviceUrl fails at run time and is
                // logged and rethrown below.
                return deployment.serviceUrl;
            }
            catch (Exception exception)
            {
                var message = $"failure when getting serviceUrl for deployment id {deploymentId}. {exception.Message}";
                _logger.LogError(message, exception);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }
    }
}
