/*
 * Produces ITusHttpClient instances through CreateClient.
 */
using System.Net.Http;

namespace AppDistributionService.Elastic.Tus
{
    public interface ITusHttpClientFactory
    {
        ITusHttpClient CreateClient();
    }
}
