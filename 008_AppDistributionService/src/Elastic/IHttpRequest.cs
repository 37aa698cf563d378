/*
 * A disposable HTTP request with a fixed method and URI and settable content, turned into an
 * HttpRequestMessage asynchronously.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace AppDistributionService.Elastic
{
    public interface IHttpRequest : IDisposable
    {
        HttpMethod Method { get; }
        string RequestUri { get; }
        HttpContent Content { get; set; }
        Task<HttpRequestMessage> ToHttpRequestMessageAsync();
    }
}
