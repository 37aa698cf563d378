/*
 * Temp content steps for an app file within a workflow context: fetching upload parameters and
 * sending the app.
 */
using System.Threading.Tasks;
using AppDistributionService.Workflow.Interfaces;
using Microsoft.Extensions.FileProviders;

namespace AppDistributionService.Elastic
{
    public interface ITempContentClient
    {
        Task GetUploadParametersAsync(IFileInfo file, IWorkflowContext context);

        Task SendAppAsync(IFileInfo file, IWorkflowContext context);
    }
}
