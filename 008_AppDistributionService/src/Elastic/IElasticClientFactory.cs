/*
 * Builds an IElasticRestClient for one deployment id, asynchronously. The returned client exposes
 * engine, collections and temp content sub-clients.
 */
using System.Net;
using System.Net.Http;
using AppDistributionService.Elastic.Collections;
using AppDistributionService.Elastic.Tus;
using Polly;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Http;
using System.Threading.Tasks;
using AppDistributionService.Workflow.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using CookieCollection = System.Net.CookieCollection;
using AppDistributionService.Elastic.Engine;

namespace AppDistributionService.Elastic
{
    public interface IElasticClientFactory
    {
        Task<IElasticRestClient> CreateClient(string deploymentId);
    }
}
