/*
 * Exposes runtime switches for the proxy's diagnostics: per-facility trace logging through the
 * injected trace logger, and communication recording and the API log context through the REST
 * engine's global parameters. Facility names arrive as strings and are parsed case-insensitively
 * into TraceLogFacility before they reach the logger, so a name that does not parse becomes a
 * bad-request BackendException. The recording and log-context methods write straight into the
 * global parameters object, so each change applies wherever that object is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Exceptions;
using Garvovex.Sense.Common.Logging;
using Proxy.Domain.Model;
using Proxy.Util;

namespace Proxy.Api
{
    [Garvovex.Sense.Common.Ioc.Attributes.IoCSingleton]
    public class InternalManagementApi : IInternalManagementApi
    {
        private readonly ITraceLogger<TraceLogFacility> _traceLogger;
        private readonly IRESTEngineGlobalParameters _globalParameters;

        public InternalManagementApi(ITraceLogger<TraceLogFacility> traceLogger, IRESTEngineGlobalParameters globalParameters)
        {
            _traceLogger = traceLogger;
            _globalParameters = globalParameters;
        }

        public List<string> GetTraceFacilities()
        {
            // Names come from the enum's ToString, so any value returned here parses back through
            // ParseFacility.
            return _traceLogger.Facilities.Select(facility => facility.ToString()).ToList();
        }

        public bool TraceIsActive(string facility)
        {
            return _traceLogger.IsActive(ParseFacility(facility));
        }

        public void ActivateTrace(string facility)
        {
            _traceLogger.Activate(ParseFacility(facility));
        }

        public void DeactivateTrace(string facility)
        {
            _traceLogger.Deactivate(ParseFacility(facility));
        }

        /// <summary>
        /// TryParse is called with ignoreCase set to true, so any casing of a member name is
        /// accepted; as with any Enum.TryParse, a numeric string also parses even if it matches no
        /// defined member.
        /// </summary>
        private static TraceLogFacility ParseFacility(string facility)
        {
            TraceLogFacility traceLogFacility;

            if (!Enum.TryParse(facility, true, out traceLogFacility))
            {
                throw BackendException.BadRequest(() => "Invalid facility value: " + facility);
            }

            return traceLogFacility;
        }

        /// <summary>
        /// Builds a new object from the three current settings, so changing the returned object
        /// does not alter the global parameters.
        /// </summary>
        public RecordingConfiguration GetCommunicationRecording()
        {
            return new RecordingConfiguration()
            {
                Enabled = _globalParameters.RecordCommunication.Enabled,
                FilePath = _globalParameters.RecordCommunication.FilePath,
                FileNameTemplate = _globalParameters.RecordCommunication.FileNameTemplate
            };
        }

        /// <summary>
        /// Enabled is always set; a null, empty or whitespace argument keeps the stored path or
        /// template, so a call with no arguments re-enables recording with the previous values.
        /// </summary>
        public void EnableCommunicationRecording(string filePath = null, string fileNameTemplate = null)
        {
            _globalParameters.RecordCommunication.Enabled = true;

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                _globalParameters.RecordCommunication.FilePath = filePath;
            }

            if (!string.IsNullOrWhiteSpace(fileNameTemplate))
            {
                _globalParameters.RecordCommunication.FileNameTemplate = fileNameTemplate;
            }
        }

        /// <summary>
        /// Only the flag is cleared; the path and template stay stored for the next
        /// EnableCommunicationRecording.
        /// </summary>
        public void DisableCommunicationRecording()
        {
            _globalParameters.RecordCommunication.Enabled = false;
        }

        public bool ApiLogContextIsEnabled()
        {
            return _globalParameters.EnableApiLogContext;
        }

        public void EnableApiLogContext()
        {
            _globalParameters.EnableApiLogContext = true;
        }

        public void DisableApiLogContext()
        {
            _globalParameters.EnableApiLogContext = false;
        }
    }
}
