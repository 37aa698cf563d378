/*
 * Builds an access token for a deployment by first fetching the deployment and then a token from
 * the hybrid deployment client. The token's access_token and expires_in are combined with the
 * deployment's serviceUrl. Blank ids are rejected before any call. HTTP failures are logged and
 * rethrown, and a missing deployment or token surfaces as ArgumentException.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;

namespace AppDistributionService.Deployments.OAuth
{
    public class AuthenticationTokenProvider : IAuthenticationTokenProvider
    {
        private readonly IHybridDeploymentRestClient _hybridDeploymentClient;
        private readonly ILogger _logger;

        public AuthenticationTokenProvider(IHybridDeploymentRestClient hybridDeploymentClient)
        {
            _hybridDeploymentClient = hybridDeploymentClient ?? throw new ArgumentNullException(nameof(hybridDeploymentClient));
            _logger = LoggingProvider.CreateLogger<AuthenticationTokenProvider>();
        }

        public async Task<DeploymentAuthenticationToken> GetToken(string deploymentId)
        {
            if (string.IsNullOrWhiteSpace(deploymentId))
            {
                throw new ArgumentException($"Parameter cannot be null or whitespace", nameof(deploymentId));
            }

            try
            {
                return await GetTokenCore(deploymentId);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                _logger.LogError(ex, "Failed to get a token for deployment {deployment_id} {message}", deploymentId, ex.Message);
                throw;
            }
        }

        private async Task<DeploymentAuthenticationToken> GetTokenCore(string deploymentId)
        {
            // The deployment is looked up first, so an unknown id fails before any token is
            // requested.
            dynamic deployment = await _hybridDeploymentClient.GetDeployment(deploymentId);
            if (deployment == null)
            {
                throw new ArgumentException($"Unable to get a deployment. Wrong deploymentId '{deploymentId}'");
            }

            dynamic token = await _hybridDeploymentClient.GetToken(deploymentId);
            if (token != null)
            {
                // The dynamic casts bind at runtime: if a field is absent or of another type, the
                // runtime binder throws instead of returning a partial token. The caching provider
                // reads ExpiresIn as seconds.
                return new DeploymentAuthenticationToken()
                {
                    DeploymentId = deploymentId,
                    AccessToken = (string)token.access_token,
                    ExpiresIn = (int)token.expires_in,
                    ServiceUrl = (string)deployment.serviceUrl
                };
            }

            throw new ArgumentException($"Unable to get a token for deploymentId '{deploymentId}'");
        }
    }
}
