/*
 * Creates a TusHttpClient around the HttpClient returned by the generic
 * CreateClient<ITusHttpClient> extension on IHttpClientFactory. Each call returns a new wrapper.
 */
using System.Net.Http;
using Garvovex.ServiceUtils.Http.Extensions;

namespace AppDistributionService.Elastic.Tus
{
    internal class TusHttpClientFactory : ITusHttpClientFactory
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public TusHttpClientFactory(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public ITusHttpClient CreateClient()
        {
            var client = _httpClientFactory.CreateClient<ITusHttpClient>();
            return new TusHttpClient(client);
        }
    }
}
