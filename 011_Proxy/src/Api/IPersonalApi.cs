/*
 * Declares routes under /qps that reply through an AsyncHandler<string> instead of a return value,
 * so each method finishes by calling that handler.
 */
using Garvovex.Sense.Common.Communication.REST.Server;
using Proxy.Core;

namespace Proxy.Api
{
    public interface IPersonalApi
    {
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/qps/user", Public = true, ID = "68072cdf-1006-4b24-b537-ae2565e0f963")]
        void IsActive(AsyncHandler<string> responseHandler);

        /// <summary>
        /// Logout is a DELETE on the same /qps/user path that the GET above uses.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.DELETE, URITemplate = "/qps/user", Public = true, ID = "cdc49e11-924c-401a-9687-0ca0e7a9dbca")]
        void HandleLogout(AsyncHandler<string> responseHandler);

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/qps/restarted", Public = true, ID = "8e15755e-ffb4-4f9b-a2e4-f276899545a5")]
        void WasRestarted(AsyncHandler<string> responseHandler);

        /// <summary>
        /// This is the only route in this interface marked Public = false.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/qps/logout", Public = false, ID = "0af40043-9dd5-4adb-af3b-4333d80e3b22")]
        void PostLogout(AsyncHandler<string> responseHandler);
    }
}
