/*
 * Declares a POST at /{id}/alive that takes the Guid id from the path and the integer load from
 * the request body.
 */
using System;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Scheduler.Core.Resource
{
    public interface ISlaveResource
    {
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{id}/alive", BodyParameter = "load", Public = false, ID="d671ee2e-5666-4500-8829-56bcb33a657d")]
        void Alive(int load, Guid id);
    }
}
