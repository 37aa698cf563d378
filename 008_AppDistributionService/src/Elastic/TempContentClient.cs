/*
 * Prepares and sends resumable TUS uploads of one file to the temp-content endpoint, keeping
 * progress in the workflow context. GetUploadParametersAsync must run first: it sets
 * context.Location, and context.Offset when an upload resumes. SendAppAsync then uploads from that
 * location and offset. Both methods log a failure and rethrow the original exception.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using AppDistributionService.Elastic.Tus;
using AppDistributionService.Workflow.Interfaces;
using Garvovex.ServiceUtils.Logging;

namespace AppDistributionService.Elastic
{
    internal class TempContentClient : ITempContentClient
    {
        /// <summary>
        /// Relative path; the factory gives the TUS client a base address ending in "/", so this
        /// path resolves under the deployment's service URL.
        /// </summary>
        private const string TEMP_CONTENT_URL = "api/v1/temp-contents/files";
        private readonly ITusClient _tusClient;
        private readonly ILogger _logger = LoggingProvider.CreateLogger<TempContentClient>();

        public TempContentClient(ITusClient tusClient)
        {
            _tusClient = tusClient;
        }

        public async Task GetUploadParametersAsync(IFileInfo file, IWorkflowContext context)
        {
            try
            {
                // With no stored FileId there is nothing to resume, so a new upload is created and
                // the returned location is stored.
                if (string.IsNullOrWhiteSpace(context.FileId))
                {
                    _logger.LogDebug("Staring new upload for file {name} of size {size} bytes", file.Name, file.Length);
                    context.Location = await _tusClient.CreateAsync(TEMP_CONTENT_URL, file);
                    return;
                }

                _logger.LogDebug("Trying to resume upload with fileId {fileId}", context.FileId);
                context.Location = $"{TEMP_CONTENT_URL}/{context.FileId}";
                var offset = await _tusClient.HeadAsync(context.Location);

                // If HeadAsync reports 4096 bytes, the upload continues from byte 4096. A negative
                // offset means it cannot resume, so a new upload replaces the location built from
                // FileId.
                if (offset >= 0)
                {
                    _logger.LogDebug("Upload will be resumed from {offset} bytes.", offset);
                    context.Offset = offset;
                    return;
                }
                
                _logger.LogDebug("Upload could not be resumed. Starting new one");
                context.Location = await _tusClient.CreateAsync(TEMP_CONTENT_URL, file);
            }
            catch
            {
                _logger.LogError("Getting old/creating new location for file {file} wend bad.", file.Name);
                throw;
            }
        }

        public async Task SendAppAsync(IFileInfo file, IWorkflowContext context)
        {
            try
            {
                _logger.LogDebug("Sending file {file} to location {location} with offset {offset}", file.Name, context.Location, context.Offset);
                await _tusClient.UploadAsync(file, context);
            }
            catch
            {
                _logger.LogError("Batch sending (patching) for file {file} to location {location} went bad.", file.Name, context.Location);
                throw;
            }
        }
    }
}
