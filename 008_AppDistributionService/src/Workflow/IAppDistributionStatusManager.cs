/*
 * Tracks the status of an app distribution to a deployment. Initialize returns the status id that
 * Fail, Start and Finish take; Purge works by source app and deployment instead.
 */
using AppDistributionService.Controllers.TableDto;
using AppDistributionService.Model;
using System;
using System.Threading.Tasks;

namespace AppDistributionService.Workflow
{
    public interface IAppDistributionStatusManager
    {
        Task<Guid> Initialize(Guid appId, Guid deploymentId, string appName, string deploymentName);

        Task Fail(Guid statusId, Guid deploymentId, string errorMessage);

        Task Start(Guid statusId);

        Task Finish(Guid statusId);

        Task Purge(Guid sourceAppId, Guid deploymentId);

        Task<TableResponse> GetDistributionStatuses(StatusRequest request);

        Task<AppDistributionStatus> GetDistributionStatus(Guid id);
    }
}
