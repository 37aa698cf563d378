/*
 * Copies a dictionary of headers into an HttpClient's default request headers.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientHeadersExtensions
    {
        public static HttpClient AddHeaders(this HttpClient client, IDictionary<string, string> headers)
        {
            HttpRequestHeaders headersTarget = client.DefaultRequestHeaders;
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    // Removing first makes each entry replace existing values for that name
                    // instead of adding another value; a null dictionary leaves the client as it
                    // was.
                    if (headersTarget.Contains(header.Key))
                        headersTarget.Remove(header.Key);

                    headersTarget.Add(header.Key, header.Value);
                }
            }

            return client;
        }
    }
}
