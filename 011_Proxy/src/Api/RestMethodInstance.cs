/*
 * Holds one matched REST call, with its verb, path, target method and prepared argument list, and
 * invokes it on a PersonalApi instance. HandleRequest uses NoContent to choose 204 or 200, and
 * reads the two logging properties to decide how to log the call.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Logging;

namespace Proxy.Api
{
    [DebuggerDisplay("Verb: {Verb}; Path: {Path}; Method: {Method.Name}")]
    public class RestMethodInstance : IRestMethodInstance
    {
        private HTTPMethod Verb { get; }
        private string Path { get; }
        private MethodInfo Method { get; }
        private IList<object> Parameters { get; }
        public RestMethodInstance(string path, MethodInfo method, HTTPMethod verb, UseCase loggingUseCase, bool auditActivityEnabled,
            IList<object> parameters)
        {
            Verb = verb;
            Path = path;
            Method = method;
            LoggingUseCase = loggingUseCase;
            AuditActivityEnabled = auditActivityEnabled;
            Parameters = parameters;
        }

        /// <summary>
        /// DELETE and OPTIONS report no content, which HandleRequest turns into a 204 status.
        /// </summary>
        public bool NoContent => (Verb == HTTPMethod.DELETE || Verb == HTTPMethod.OPTIONS);
        public UseCase LoggingUseCase { get; }
        public bool AuditActivityEnabled { get; }

        /// <summary>
        /// Writes the handler into slot 0 of the stored list before invoking, so the first
        /// parameter of every target method must accept an AsyncHandler&lt;string&gt;.
        /// </summary>
        public void Invoke(IPersonalApi personalApi, Core.AsyncHandler<string> asyncHandler)
        {
            Parameters[0] = asyncHandler;
            Method.Invoke(personalApi,
                Parameters.ToArray());
        }
    }
}
