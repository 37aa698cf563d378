/*
 * Registers a builder handler that wraps the handler chain built so far in a RetryHandler running
 * the given Polly policy.
 */
using System.Net.Http;
using Polly;
using Garvovex.ServiceUtils.Http.Handlers;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientBuilderPolicyExtensions
    {
        public static HttpClientBuilder AddRetryPolicy(this HttpClientBuilder builder, Policy<HttpResponseMessage> policy)
        {
            builder.AddHandler(handler =>
            {
                // A null policy becomes a no-op policy, so each request is sent once.
                var actualPolicy = policy ?? Policy.NoOpAsync<HttpResponseMessage>();
                return new RetryHandler(actualPolicy) {InnerHandler = handler};
            });

            return builder;
        }
    }
}
