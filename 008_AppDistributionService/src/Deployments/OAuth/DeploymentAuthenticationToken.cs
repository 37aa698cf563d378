/*
 * Carries one deployment's access token, service URL and lifetime in seconds, as assembled from
 * the deployment client's responses.
 */
namespace AppDistributionService.Deployments.OAuth
{
    public class DeploymentAuthenticationToken
    {
        public string ServiceUrl { get; set; }

        public string DeploymentId { get; set; }

        public string AccessToken { get; set; }

        public int ExpiresIn { get; set; }
    }
}
