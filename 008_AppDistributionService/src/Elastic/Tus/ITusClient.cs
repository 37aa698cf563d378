/*
 * Upload client holding default headers and a settable base address. Its calls take relative URIs
 * to create, upload, inspect, download and delete, and Cancel is synchronous.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppDistributionService.Workflow.Interfaces;
using Microsoft.Extensions.FileProviders;

namespace AppDistributionService.Elastic.Tus
{
    public interface ITusClient
    {
        Dictionary<string, string> DefaultHeaders { get; }

        Uri BaseAddress { get; set; }

        Task<string> CreateAsync(string relativeUri, IFileInfo file, Dictionary<string, string> metadata = null);

        /// <summary>
        /// Creates an upload from a given length instead of a file. Both overloads take optional
        /// metadata and return a string.
        /// </summary>
        Task<string> CreateAsync(string relativeUri, long uploadLength, Dictionary<string, string> metadata = null);

        Task UploadAsync(IFileInfo file, IWorkflowContext context);

        Task<long> HeadAsync(string relativeUri);

        Task<TusHttpResponse> DownloadAsync(string relativeUri);

        Task<TusServerInfo> GetServerInfoAsync(string relativeUri);

        Task<bool> DeleteAsync(string relativeUri);

        void Cancel();
    }
}
