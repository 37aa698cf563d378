/*
 * Groups the engine, collections and temp content clients behind one object; each one is settable.
 */
using AppDistributionService.Elastic.Collections;
using AppDistributionService.Elastic.Engine;

namespace AppDistributionService.Elastic
{
    public interface IElasticRestClient
    {
        IEngineClient Engine { get; set; }

        ICollectionsClient Collections { get; set; }

        ITempContentClient TempContent { get; set; }
    }
}
