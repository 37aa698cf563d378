/*
 * Performs one TusHttpRequest asynchronously and returns a TusHttpResponse.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace AppDistributionService.Elastic.Tus
{
    public interface ITusHttpClient
    {
        Task<TusHttpResponse> PerformRequestAsync(TusHttpRequest tusRequest);
    }

}
