/*
 * Defines an asynchronous, disposable client for Sense Repository Service app calls: listing,
 * fetching, exporting, downloading, thumbnails, deleting apps and evaluating security and
 * distribution rules. App listings, single apps and export tickets come back as dynamic values.
 */
using AppDistributionService.Sense.Model;
using AppDistributionService.Sense.Model.RuleBasedAppDistribution.Request;
using AppDistributionService.Sense.Model.RuleBasedAppDistribution.Response;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace AppDistributionService.Sense
{
    /// <summary>
    ///     An interface which defines App management related functions of Sense Repository Service
    /// </summary>
    public interface IQrsRestClient : IDisposable
    {
        /// <summary>
        /// Returns an IQrsRestClient, so setting headers can be chained with a following call.
        /// </summary>
        IQrsRestClient SetHeaders(IDictionary<string, string> headers);

        Task<IEnumerable<dynamic>> GetAllApps();

        Task<dynamic> GetExportTicket(Guid appId);

        Task<Stream> DownloadExport(string downloadPath);

        Task<ThumbnailEntity> GetThumbnail(Guid appId, string path);

        Task<dynamic> GetAppById(Guid appId);

        Task Delete(Guid appId);

        Task<SecurityRulesEvaluationResponse> EvaluateSecurityRules(SecurityRulesEvaluationRequest request);

        Task<DistributionRulesEvaluationResponses> EvaluateDistributionRules(DistributionRulesEvaluationRequest request);
    }
}
