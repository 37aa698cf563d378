/*
 * Asynchronous hybrid deployment calls: a deployment or its token by id, a list with an optional
 * top, and a license check.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AppDistributionService.Deployments
{
    public interface IHybridDeploymentRestClient
    {
        Task<object> GetDeployment(string deploymentId);

        Task<object> GetToken(string deploymentId);

        Task<List<object>> GetDeployments(int? top);

        Task<bool> CheckLicense();
    }
}
