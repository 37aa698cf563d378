/*
 * Elastic settings plus an AppDataPath string.
 */
using AppDistributionService.Workflow.Interfaces;
using Microsoft.Extensions.FileProviders;

namespace AppDistributionService.Elastic
{
    public interface ITempContentConfiguration : IElasticConfiguration
    {
        string AppDataPath { get; set; }
    }
}
