/*
 * Holds the settings for the HTTP clients the factory builds for collection and engine calls.
 * TimeOutInSeconds becomes each HttpClient's Timeout, so the 900 default allows 15 minutes per
 * request.
 */
using System.Collections.Generic;
using System.Net;
using Garvovex.ServiceUtils.Configuration;

namespace AppDistributionService.Elastic
{
    public class ElasticConfiguration : IElasticConfiguration
    {
        public ElasticConfiguration()
        {
            Headers = new Dictionary<string, string>();
            Cookies = new List<Cookie>();
            TimeOutInSeconds = 900;
        }

        public IDictionary<string, string> Headers { get; set; }
        public IEnumerable<Cookie> Cookies { get; set; }
        public RetryPolicyConfiguration RetryPolicy { get; set; }
        public int TimeOutInSeconds { get; set; }
    }
}
