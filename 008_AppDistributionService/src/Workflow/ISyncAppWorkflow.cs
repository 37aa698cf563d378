using AppDistributionService.Workflow.Interfaces;

namespace AppDistributionService.Workflow
{
    /// <summary>
    /// The workflow that copies one app to one deployment.
    /// </summary>
    public interface ISyncAppWorkflow : IWorkflow
    {
    }
}
