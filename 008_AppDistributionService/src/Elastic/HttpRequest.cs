/*
 * Describes an outgoing request that can be turned into a fresh HttpRequestMessage on every call.
 * The factory's handler converts it inside the retry policy, so each attempt sends a new message
 * with its own copy of the body.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using AppDistributionService.Elastic.Engine;

namespace AppDistributionService.Elastic
{
    class HttpRequest : IHttpRequest, IDisposable
    {
        public HttpRequest(HttpMethod method, string requestUri)
        {
            Method = method;
            RequestUri = requestUri;
        }

        public System.Net.Http.HttpMethod Method { get; }

        public string RequestUri { get; }

        public HttpContent Content { get; set; }

        public async Task<System.Net.Http.HttpRequestMessage> ToHttpRequestMessageAsync()
        {
            var httpRequest = new HttpRequestMessage(Method, RequestUri)
            {
                Content = await CloneContent(Content)
            };

            return httpRequest;
        }

        public void Dispose()
        {
            Content?.Dispose();
        }

        /// <summary>
        /// Buffers the whole body in memory, wraps it in a new StreamContent and copies each
        /// content header. A null body gives a null clone.
        /// </summary>
        private static async Task<HttpContent> CloneContent(HttpContent content)
        {
            if (content == null) return null;

            var stream = new MemoryStream();
            await content.CopyToAsync(stream);
            // Rewinds after the copy, otherwise the clone would send zero bytes.
            stream.Position = 0;
            var clone = new StreamContent(stream);

            foreach (var header in content.Headers)
            {
                clone.Headers.Add(header.Key, header.Value);
            }

            return clone;
        }
    }
}
