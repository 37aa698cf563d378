/*
 * Declares the non-public management endpoints that RestApiConfigurator mounts under
 * /internal/management on the master engine only. Reads use GET and changes use POST, and each
 * method carries a distinct fixed route ID. Trace facility names travel as the facility query
 * value, and the implementation parses them ignoring case.
 */
using System.Collections.Generic;
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Domain.Model;

namespace Scheduler.Core.Resource
{
    public interface IInternalManagementResource
    {
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/trace/facility", Public = false, ID = "7c9f0261-bc29-4e5e-ae2e-5f72c9f0e100")]
        List<string> GetTraceFacilities();

        /// <summary>
        /// Reports whether one facility is traced. An unknown name gets a bad request, not false.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/trace?facility={facility}", Public = false, ID = "e2bf05c6-7877-4006-8c26-0893678cf170")]
        bool TraceIsActive(string facility);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/trace/activate?facility={facility}", Public = false, ID = "258bf05a-72b2-409b-94c0-b6bece54d157")]
        void ActivateTrace(string facility);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/trace/deactivate?facility={facility}", Public = false, ID = "92142875-4710-4e75-9b4e-aa9b2bce8a99")]
        void DeactivateTrace(string facility);

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/record", Public = false, ID = "d9c29689-57b0-4e88-9aaa-089112befa7a")]
        RecordingConfiguration GetCommunicationRecording();

        /// <summary>
        /// Both query values are optional. Leaving one out keeps the current setting rather than
        /// clearing it.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/record/enable?filepath={filePath}&filenametemplate={fileNameTemplate}", Public = false, ID = "0291a407-65ac-48e8-9293-9b2e8c5b5a94")]
        void EnableCommunicationRecording(string filePath = null, string fileNameTemplate = null);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/record/disable", Public = false, ID = "35c1acf8-3fca-4378-b825-42ae135122ea")]
        void DisableCommunicationRecording();

        /// <summary>
        /// The API log context flag has a read, an enable and a disable route, like the recording
        /// routes but with no parameters.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/apilogcontext", Public = false, ID = "066b4d17-8095-4f21-b983-0bf5767560f2")]
        bool ApiLogContextIsEnabled();

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/apilogcontext/enable", Public = false, ID = "40a609d7-1b08-419b-bfb9-e737fa815250")]
        void EnableApiLogContext();

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/apilogcontext/disable", Public = false, ID = "04e0b07c-9319-459c-9503-b4c3cb78100a")]
        void DisableApiLogContext();

    }
}
