/*
 * Adds convenience calls on IRepositoryClient for specific scheduler domain objects. Each builds
 * the needed resource path, filter or key and then delegates to the client's generic Get, GetMany,
 * GetLocal or Post methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.Communication.Communication;
using Scheduler.Domain;
using Scheduler.Domain.Model;

namespace Scheduler.Communication.Wrapper.Repository
{
    public static class RepositoryClientExtensions
    {
        public static async Task<ITask> GetTask(this IRepositoryClient self, Guid id, CancellationToken? cancellationToken = null)
        {
            // An empty ID returns null at once, without sending a repository request.
            if (id == Guid.Empty)
            {
                return null;
            }
            // The filter is the text ID eq followed by the GUID. FirstOrDefault yields null when
            // nothing matches, and the null-conditional operator covers a null result list.
            var tasks = await self.GetMany<Domain.Model.Task>("ID eq " + id, true, cancellationToken);
            return tasks?.FirstOrDefault();
        }

        public static Task<License> GetLicense(this IRepositoryClient self)
        {
            // The resource key is the name of the model class mapped to License, converted to
            // lowercase.
            var resourceKey = new ModelInformationProvider().GetModelClassType(typeof(License)).Name.ToLowerInvariant();
            return self.Get<License>(resourceKey);
        }

        public static async Task<ServerNodeConfiguration> GetLocalServerNodeConfiguration(this IRepositoryClient self)
        {
            // Two requests run in sequence: first the local repository service, then the server
            // node configuration by the ID that service references. Null is returned if the first
            // lookup gives null.
            var repositoryService = await self.GetLocal<RepositoryService>();
            if (repositoryService != null)
            {
                return await self.Get<ServerNodeConfiguration>(repositoryService.ServerNodeConfiguration.ID);
            }
            return null;
        }

        public static Task<ArchivedScriptLog> PostArchiveScriptLog(this IRepositoryClient self, string scriptLogFile)
        {
            return self.Post<string, ArchivedScriptLog>("log/archive/folder/script", scriptLogFile);
        }

        public static Task<string> PostArchiveSchedulerLogFile(this IRepositoryClient self, params string[] filenames)
        {
            return self.Post<string[], string>($"log/rolled/{GarvovexSenseService.Scheduler}", filenames);
        }

        public static Task<Guid> PostNotification(this IRepositoryClient self, string callbackUri, Dictionary<string, string> addedParameters)
        {
            return self.Post<object, Guid>("notification", callbackUri, null, addedParameters);
        }
    }
}
