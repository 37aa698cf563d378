namespace AppDistributionService.Elastic.Engine
{
    /// <summary>
    /// Client settings of app uploads to a deployment's engine.
    /// </summary>
    public interface IEngineUploadConfiguration : IElasticConfiguration
    {
    }
}
