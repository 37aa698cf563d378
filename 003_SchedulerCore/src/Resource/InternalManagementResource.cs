/*
 * Backs the internal management routes. It switches trace logging per facility and toggles
 * communication recording and API log context on the injected REST engine global parameters. Each
 * trace call converts its facility string through ParseFacility first, so an unknown name fails
 * with a bad request before the logger is touched. Reads return copies, and writes assign the
 * parameters directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Exceptions;
using Garvovex.Sense.Common.Logging;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging;

namespace Scheduler.Core.Resource
{
    public class InternalManagementResource : IInternalManagementResource
    {
        private readonly ITraceLogger<TraceLogFacility> _traceLogger;
        private readonly IRESTEngineGlobalParameters _globalParameters;

        public InternalManagementResource(ITraceLogger<TraceLogFacility> traceLogger, 
            IRESTEngineGlobalParameters globalParameters)
        {
            _traceLogger = traceLogger;
            _globalParameters = globalParameters;
        }

        public List<string> GetTraceFacilities()
        {
            // Returns the facilities the logger knows, as the name strings that the other trace
            // calls accept.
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
        /// Matches against TraceLogFacility ignoring case. A failed match throws BadRequest with a
        /// message that includes the rejected text.
        /// </summary>
        private static TraceLogFacility ParseFacility(string facility)
        {
            if (!Enum.TryParse(facility, true, out TraceLogFacility parsedFacility))
            {
                throw BackendException.BadRequest((Expression<Func<string>>) (() => $"Invalid facility value: {facility}"));
            }

            return parsedFacility;
        }

        /// <summary>
        /// Copies the three recording values into a new object, so later changes to the engine
        /// parameters leave a result already returned unchanged.
        /// </summary>
        public RecordingConfiguration GetCommunicationRecording()
        {
            
            return new RecordingConfiguration()
            {
                Enabled = _globalParameters.RecordCommunication.Enabled,
                FilePath = _globalParameters.RecordCommunication.FilePath,
                FileNameTemplate = _globalParameters.RecordCommunication.FileNameTemplate,
            };
        }

        /// <summary>
        /// Always turns recording on. A null, empty or whitespace path or template keeps the
        /// current value, so a bare call re-enables recording with the previous location. For
        /// example, filePath "C:\logs" with no template changes only the path.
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
        /// Only clears the flag; path and template stay for the next enable.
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
