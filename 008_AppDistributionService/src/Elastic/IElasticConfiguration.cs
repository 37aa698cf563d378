/*
 * Shared HTTP settings for Elastic clients: extra headers, cookies, a retry policy and a timeout
 * in seconds. ITempContentConfiguration extends it.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.FileProviders;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Http;
using CookieCollection = System.Net.CookieCollection;

namespace AppDistributionService.Elastic
{
    public interface IElasticConfiguration
    {
        IDictionary<string, string> Headers { get; set; }

        IEnumerable<Cookie> Cookies { get; set; }

        RetryPolicyConfiguration RetryPolicy { get; set; }

        int TimeOutInSeconds { get; set; }
    }

}
