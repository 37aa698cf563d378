/*
 * Resolves a DeploymentAuthenticationToken for a deployment id, asynchronously.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace AppDistributionService.Deployments.OAuth
{
    public interface IAuthenticationTokenProvider
    {
        Task<DeploymentAuthenticationToken> GetToken(string deploymentId);
    }
}
