/*
 * Result of a TUS HTTP call: status code, body text and response headers, which implements
 * IRetryable. Header lookups use the default case-sensitive comparer, so keys must match the
 * casing stored by TusHttpClient.
 */
using System.Collections.Generic;
using System.Net;
using Garvovex.ServiceUtils.Configuration;

namespace AppDistributionService.Elastic.Tus
{
    public class TusHttpResponse : IRetryable
    {
        public TusHttpResponse()
        {
            Headers = new Dictionary<string, string>();
        }

        public string ResponseString { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public Dictionary<string, string> Headers { get; }
    }
}
