/*
 * Defines a workflow whose Run works asynchronously on a given IWorkflowContext.
 */
using AppDistributionService.Elastic.Model;
using Microsoft.Extensions.FileProviders;
using Polly;
using System.Threading.Tasks;

namespace AppDistributionService.Workflow.Interfaces
{
    public interface IWorkflow
    {
        Task Run(IWorkflowContext ctx);
    }
}
