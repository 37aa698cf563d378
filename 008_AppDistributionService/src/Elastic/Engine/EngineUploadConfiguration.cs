/*
 * Holds the HTTP settings for the engine upload client, serving both as upload and as elastic
 * configuration. Its constructor sets the defaults: no extra headers or cookies, a retry policy
 * with MaxRetries 0 and RetryTimeMs 100, and a 300-second timeout.
 */
using System.Collections.Generic;
using System.Net;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Http;

namespace AppDistributionService.Elastic.Engine
{
    internal class EngineUploadConfiguration : IEngineUploadConfiguration, IElasticConfiguration
    {
        public EngineUploadConfiguration()
        {
            Headers = new Dictionary<string, string>();
            Cookies = new List<Cookie>();
            RetryPolicy = new RetryPolicyConfiguration {MaxRetries = 0, RetryTimeMs = 100};
            TimeOutInSeconds = 300;
        }

        public IDictionary<string, string> Headers { get; set; }
        public IEnumerable<Cookie> Cookies { get; set; }
        public RetryPolicyConfiguration RetryPolicy { get; set; }
        public int TimeOutInSeconds { get; set; }
    }
}
