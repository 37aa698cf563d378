/*
 * Resolves a named client from IHttpClientFactory using the simple type name of T, without its
 * namespace.
 */
using System.Net.Http;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientFactoryExtensions
    {
        public static HttpClient CreateClient<T>(this IHttpClientFactory factory) where T : class
        {
            return factory.CreateClient(typeof(T).Name);
        }
    }
}
