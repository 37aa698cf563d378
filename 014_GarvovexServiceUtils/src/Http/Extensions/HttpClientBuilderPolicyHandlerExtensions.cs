using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Garvovex.ServiceUtils.Http.Handlers;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientBuilderPolicyHandlerExtensions
    {
        /// <summary>
        /// Runs every request of a typed or named client through the policy (a null policy runs
        /// each request once).
        /// </summary>
        public static IHttpClientBuilder AddPolicyHandler(this IHttpClientBuilder builder, Policy<HttpResponseMessage> policy)
        {
            return builder.AddHttpMessageHandler(() => new RetryHandler(policy ?? Policy.NoOpAsync<HttpResponseMessage>()));
        }
    }
}
