/*
 * Abstracts file storage: stores a stream and returns its IFileInfo, which RemoveFile later takes
 * back.
 */
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json.Serialization;
using System.Threading.Tasks;

namespace AppDistributionService.Persistence
{
    public interface IFileStorageAdapter
    {
        Task<IFileInfo> StoreFileAsync(System.IO.Stream stream);

        void RemoveFile(IFileInfo fileInfo);
    }
}
