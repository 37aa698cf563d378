/*
 * Delegating handler that sends each request through a Polly policy, so every retry calls the
 * inner handler again with the same request message.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Polly;

namespace Garvovex.ServiceUtils.Http.Handlers
{
    public class RetryHandler : DelegatingHandler
    {
        private readonly Policy<HttpResponseMessage> _policy;

        public RetryHandler(Policy<HttpResponseMessage> policy)
        {
            _policy = policy;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return await _policy.ExecuteAsync(() => base.SendAsync(request, cancellationToken));
        }
    }
}
