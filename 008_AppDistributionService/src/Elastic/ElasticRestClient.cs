/*
 * Groups the collection, engine and temp-content clients that the factory fills in for one
 * deployment. It holds no logic of its own.
 */
using AppDistributionService.Elastic.Collections;
using AppDistributionService.Elastic.Engine;

namespace AppDistributionService.Elastic
{
    internal class ElasticRestClient : IElasticRestClient
    {
        public IEngineClient Engine { get; set; }
        public ICollectionsClient Collections { get; set; }
        public ITempContentClient TempContent { get; set; }
    }
}
