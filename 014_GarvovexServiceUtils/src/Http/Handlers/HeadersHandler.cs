/*
 * Terminal HttpClientHandler that, on every send, asks HeaderProvider for headers computed from a
 * fixed context dictionary and sets them on the request.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.Http.Handlers
{
    public class HeadersHandler : HttpClientHandler
    {
        /// <summary>
        /// Read-only view of the caller's dictionary; HttpsClient passes the same instance it
        /// exposes as Context, so changes made there are seen by later requests.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _context;

        public HeadersHandler(IReadOnlyDictionary<string, string> context)
        {
            _context = context;
        }

        public Func<IReadOnlyDictionary<string, string>, Dictionary<string, string>> HeaderProvider
        { private get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Dictionary<string, string> headers = HeaderProvider?.Invoke(_context);

            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    // Removing first replaces the request's existing values for that name rather
                    // than appending to them.
                    if (request.Headers.Contains(header.Key))
                        request.Headers.Remove(header.Key);

                    request.Headers.Add(header.Key, header.Value);
                }
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
