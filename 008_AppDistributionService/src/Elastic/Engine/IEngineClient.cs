/*
 * Engine app access: list apps, get one by id, or upload one from a file id or directly from a
 * stream.
 */
using AppDistributionService.Elastic.Model;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace AppDistributionService.Elastic.Engine
{
    public interface IEngineClient
    {
        Task<List<EngineApp>> GetApps();
        Task<EngineApp> GetAppById(string id);
        Task<EngineApp> UploadAppFromTcs(string fileId);
        Task<EngineApp> UploadAppDirectly(Stream appStream);
    }
}
