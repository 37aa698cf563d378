/*
 * Supplies the settings for the TUS client used for temp-content uploads. The factory reads
 * RetryPolicy, including MaxRetries and RetryTimeMs, to build that client's retry and network
 * back-off policies.
 */
using Garvovex.ServiceUtils.Configuration;
using System.Collections.Generic;
using System.Net;

namespace AppDistributionService.Elastic
{
    public class TempContentConfiguration : ITempContentConfiguration
    {
        /// <summary>
        /// Defaults to 100 seconds, much shorter than the 900 that ElasticConfiguration sets.
        /// </summary>
        public int TimeOutInSeconds { get; set; } = 100;

        public string AppDataPath { get; set; } = "C:\\ProgramData\\ExampleVendor\\Sense\\AppDistributionService";

        public TempContentConfiguration()
        {
            Headers = new Dictionary<string, string>();
            Cookies = new List<Cookie>();
            RetryPolicy = new RetryPolicyConfiguration
            {
                MaxRetries = 0,
                RetryTimeMs = 100
            };
        }
        
        public IDictionary<string, string> Headers { get; set; }
        
        public IEnumerable<Cookie> Cookies { get; set; }
        
        public Garvovex.ServiceUtils.Configuration.RetryPolicyConfiguration RetryPolicy { get; set; }
    }
}
