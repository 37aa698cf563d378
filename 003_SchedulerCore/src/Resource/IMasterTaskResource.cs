/*
 * Declares POST endpoints that start or stop a task identified by a Guid in the path, each passing
 * userinfo as a query-string value.
 */
using System;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Scheduler.Core.Resource
{
    public interface IMasterTaskResource
    {
        /// <summary>
        /// Returns nothing, unlike the /synchronous route below.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{id}/start?userinfo={userinfo}", Public = false, ID="4902fcb9-5486-46eb-8ff1-b71bc3ae5a5e")]
        void StartAsync(Guid id, string userinfo);

        /// <summary>
        /// Same id path and userinfo query as StartAsync, but the /synchronous route returns a Guid
        /// to the caller.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{id}/start/synchronous?userinfo={userinfo}", Public = false, ID="1a915a97-30d1-4b1e-9ab9-b63bca06dfdf")]
        Guid Start(Guid id, string userinfo);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{id}/stop?userinfo={userinfo}", Public = false, ID="136c7fb2-726f-4326-b359-a082a897e109")]
        void Stop(Guid id,string userinfo);

    }
}
