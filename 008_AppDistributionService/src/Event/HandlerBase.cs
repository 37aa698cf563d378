/*
 * Gives event handlers a logger and a helper that runs one workflow once per deployment, in
 * sequence. A single context is reused, and its deployment id and name are overwritten before each
 * run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppDistributionService.Exceptions;
using AppDistributionService.Workflow.Interfaces;
using Microsoft.Extensions.Logging;

namespace AppDistributionService.Event
{
    public abstract class HandlerBase
    {
        protected HandlerBase(ILogger logger)
        {
            Logger = logger;
        }

        protected ILogger Logger { get; }

        protected async Task RunWorkflow(IEnumerable<dynamic> deployments, IWorkflow workflow, IWorkflowContext context)
        {
            foreach (var deployment in deployments)
                try
                {
                    context.DeploymentId = deployment.id;
                    context.DeploymentName = deployment.name;
                    await workflow.Run(context);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to execute workflow for app id = {id}. {message}", context.AppId, ex.Message);

                    // A WorkflowException ends the loop and skips the remaining deployments. Any
                    // other error, including a deployment object lacking id or name, is only
                    // logged, and the next deployment runs.
                    if (ex is WorkflowException)
                        throw;
                }
        }
    }
}
