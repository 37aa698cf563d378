/*
 * Mutable description of one TUS HTTP request: URL, method, headers, optional file body with a
 * start offset, content type and an optional cancellation token. TusHttpClient turns it into an
 * HttpRequestMessage.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Microsoft.Extensions.FileProviders;

namespace AppDistributionService.Elastic.Tus
{
    public class TusHttpRequest
    {
        private readonly CancellationToken _cancellationToken;

        public TusHttpRequest(string url)
        {
            // The string must be an absolute URL, because the Uri constructor throws otherwise.
            // The method defaults to GET and the offset to 0.
            Url = new Uri(url);
            Method = HttpMethod.Get;
            Headers = new Dictionary<string, string>();
            Offset = 0;
            Headers.Add("Tus-Resumable", "1.0.0");
        }

        public TusHttpRequest(string url, CancellationToken token) : this(url)
        {
            // Without this constructor the token is default and never signals, so
            // ThrowIfRequestWasCanceled does nothing.
            _cancellationToken = token;
        }

        public Uri Url { get; set; }

        public HttpMethod Method { get; set; }

        public IFileInfo BodyFile { get; set; }

        public long Offset { get; set; }

        public MediaTypeHeaderValue ContentType { get; set; }

        /// <summary>
        /// A new "ADS" product header is built on every read.
        /// </summary>
        public ProductInfoHeaderValue UserAgent => new ProductInfoHeaderValue(new ProductHeaderValue("ADS"));

        public Dictionary<string, string> Headers { get; }

        public void ThrowIfRequestWasCanceled()
        {
            _cancellationToken.ThrowIfCancellationRequested();
        }

        public void AddHeader(string key, string value)
        {
            // Writes with the indexer, so adding an existing key replaces its value instead of
            // throwing.
            Headers[key] = value;
        }
    }
}
