/*
 * Declares an internal management REST surface for tracing, communication recording and API log
 * context, and every route here is marked Public = false. Each feature has the same shape: a GET
 * reports the current state, and POST routes switch it. The trace routes are keyed by a facility
 * name passed in the query string. The RESTMethod attributes bind each method to an HTTP verb and
 * a URI template, so the placeholders in braces must keep matching the parameter names.
 */
using System.Collections.Generic;
using Proxy.Domain.Model;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Proxy.Api
{
    public interface IInternalManagementApi
    {
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/trace/facility", Public = false, ID = "49ac149a-ed26-49dc-8e53-66ad1c238000")]
        List<string> GetTraceFacilities();

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/trace?facility={facility}", Public = false, ID = "73b17a50-4d98-4990-96b7-26adf09fe050")]
        bool TraceIsActive(string facility);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/trace/activate?facility={facility}", Public = false, ID = "30c6f46c-03ba-485e-8e8b-e9b1346a6620")]
        void ActivateTrace(string facility);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/trace/deactivate?facility={facility}", Public = false, ID = "74fec521-4515-4c21-bfcb-cfad60bd31a0")]
        void DeactivateTrace(string facility);

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/record", Public = false, ID = "df9ba943-02af-4be7-8c8c-fdc0fd9708cb")]
        RecordingConfiguration GetCommunicationRecording();

        /// <summary>
        /// Both query values default to null, so a caller may omit either one. The template keys
        /// filepath and filenametemplate are lowercase, while the placeholders keep the parameter
        /// casing.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/record/enable?filepath={filePath}&filenametemplate={fileNameTemplate}", Public = false, ID = "d81c37d1-7959-4910-8b49-892d50181870")]
        void EnableCommunicationRecording(string filePath = null, string fileNameTemplate = null);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/record/disable", Public = false, ID = "907f9c97-b0be-4908-b8ac-1adbda89d8b1")]
        void DisableCommunicationRecording();

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/apilogcontext", Public = false, ID = "6d1c805b-a626-4ff0-963f-356834f32676")]
        bool ApiLogContextIsEnabled();

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/apilogcontext/enable", Public = false, ID = "28c0c8d1-f601-42ac-a3fd-d022683246fb")]
        void EnableApiLogContext();

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/apilogcontext/disable", Public = false, ID = "592daa99-1685-425c-8933-b7a531c98126")]
        void DisableApiLogContext();
    }
}
