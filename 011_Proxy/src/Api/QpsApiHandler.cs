/*
 * Routes incoming requests to PersonalApi methods, then writes their HTTP responses and audit
 * logs. At construction it reflects over IPersonalApi and keeps each method that carries
 * RESTMethodAttribute, paired with the RESTMethodLoggingAttribute found on the implementing
 * class's method. Handling a request takes two calls. FindMatchingRestMethod picks the single
 * matching method or answers the request itself with an error status. HandleRequest then invokes
 * that method with an AsyncHandler whose completion sends the JSON body, marks the connection
 * closed and writes the success log. Exceptions thrown while the call is being started become 400
 * or 500 responses and, when auditing is enabled, error log entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Exceptions;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using Proxy.Communication.Http;
using Proxy.Core;
using Proxy.Core.Connection;
using Garvovex.Sense.Logging;
using Proxy.Util;
using Garvovex.Sense.ExtendedFramework.Extensions;

namespace Proxy.Api
{
    [IoCSingleton]
    public class QpsApiHandler : IQpsApiHandler
    {
        private readonly IList<IParsedRestMethod> _restMethods;
        private readonly IPersonalApi _personalApi;
        private readonly IHttpResponder _httpResponder;

        private readonly IQSLog _auditActivityLog;
        private readonly IQSLog _auditSecurityLog;
        private readonly IQSLog _serviceLog;

        public QpsApiHandler(IQSLogManager logManager, IPersonalApi personalApi, IHttpResponder httpResponder)
        {
            if (logManager == null)
                throw new ArgumentNullException(nameof(logManager));
            if (personalApi == null)
                throw new ArgumentNullException(nameof(personalApi));
            if (httpResponder == null)
                throw new ArgumentNullException(nameof(httpResponder));

            this._personalApi = personalApi;
            this._httpResponder = httpResponder;

            _auditActivityLog = logManager.GetLogger(Facility.AuditActivity, this.GetType());
            _auditSecurityLog = logManager.GetLogger(Facility.AuditSecurity, this.GetType());
            _serviceLog = logManager.GetLogger(Facility.Service, this.GetType());

            // Must run after _personalApi is assigned, because ParseRestMethods reads the runtime
            // type of _personalApi.
            _restMethods = ParseRestMethods();
        }

        public bool FindMatchingRestMethod(IConnectionData connectionData, out IRestMethodInstance result, Action onComplete, Action<Exception> onError)
        {
            try
            {
                var matches = new List<IRestMethodInstance>(_restMethods.Count);
                // Every method is tested instead of stopping at the first hit, so an ambiguous
                // route is detected.
                foreach (var restMethod in _restMethods)
                {
                    IRestMethodInstance restMethodInstance;
                    if (restMethod.MatchRequest(connectionData.Request, out restMethodInstance))
                    {
                        matches.Add(restMethodInstance);
                    }
                }

                if (matches.Count == 0)
                {
                    throw BackendException.NotFound(() => "No rest method matches the incoming request");
                }

                if (matches.Count == 1)
                {
                    result = matches.First();
                    return true;
                }

                // Two or more matches mean the route table is ambiguous; the 500 message includes
                // the request path.
                throw BackendException.InternalServerError(() => "Multiple methods match the incoming request path: {0}".AsInvariant(connectionData.Request.Headers.Path));
            }
            catch (Exception ex)
            {
                // Every exception, including the two thrown above, ends in a text/plain response.
                // A BackendException supplies its own status, for example the NotFound status for
                // no match; any other exception gives 500. The method then returns false with a
                // null result, and the caller must not call HandleRequest.
                var exception = ex as BackendException;
                _httpResponder.SendResponse(connectionData, (int?)exception?.StatusCode ?? 500, ex.Message, "text/plain", new byte[0], onComplete, onError);
            }

            result = null;
            return false;
        }

        public void HandleRequest(IConnectionData connectionData, IRestMethodInstance restMethodInstance, Action onComplete, Action<Exception> onError)
        {
            // DELETE and OPTIONS succeed with 204 and every other verb with 200; the handler
            // captures these values for its success response.
            var resultCode = restMethodInstance.NoContent ? 204 : 200;
            var resultText = "Success";
            string error = null;

            try
            {
                var asyncHandler = CreateAsyncHandler(connectionData, restMethodInstance, resultCode, resultText, onComplete, onError);
                restMethodInstance.Invoke(_personalApi, asyncHandler);
                // The finally block still runs after this return, but resultCode is below 300, so
                // nothing is logged. Errors raised later through the async handler never reach
                // these catch blocks.
                return;
            }
            catch (ArgumentException ex)
            {
                resultCode = 400;
                _httpResponder.SendResponse(connectionData, resultCode, ex.Message, "text/plain", new byte[0], onComplete, onError);
                resultText = ProductionLogData.GenerateErrorMessage("Bad Request");
                error = ex.Message;
            }
            catch (Exception ex)
            {
                resultCode = 500;
                _httpResponder.SendResponse(connectionData, resultCode, ex.Message, "text/plain", new byte[0], onComplete, onError);
                resultText = ProductionLogData.GenerateErrorMessage("Internal Server Error");
                error = ex.Message;
            }
            finally
            {
                // Error entries are written only for methods with audit activity enabled and a
                // final status of 300 or above.
                if (restMethodInstance.AuditActivityEnabled && resultCode >= 300)
                {
                    ProductionLogUtils.LogErrorToAuditActivityLog(_auditActivityLog, connectionData, restMethodInstance.LoggingUseCase, error,
                        "HandleRequest", resultCode, resultText);
                    ProductionLogUtils.LogErrorToServiceLog(_serviceLog, connectionData, restMethodInstance.LoggingUseCase, error, resultCode, resultText);
                }
            }
        }

        private IList<IParsedRestMethod> ParseRestMethods()
        {
            // GetInterfaceMap pairs each interface method with its implementation. The REST
            // attribute is read from the interface, while the logging attribute is read from the
            // implementing method, where PersonalApi declares it. SingleOrDefault throws if a
            // method carries two attributes of the same kind.
            var personalApiInterfaceMap = _personalApi.GetType().GetInterfaceMap(typeof(IPersonalApi));
            var methods = typeof(IPersonalApi).GetMethods();
            var parsedRestMethods = new List<IParsedRestMethod>(methods.Length);

            foreach (var method in methods)
            {
                var serverRestMethods = method.GetCustomAttributes<RESTMethodAttribute>().SingleOrDefault();
                if (serverRestMethods != null)
                {
                    var proxyLoggingAttribute = personalApiInterfaceMap.TargetMethods[Array.IndexOf(personalApiInterfaceMap.InterfaceMethods, method)]
                        .GetCustomAttributes<RESTMethodLoggingAttribute>()
                        .SingleOrDefault();
                    parsedRestMethods.Add(new ParsedRestMethod(method, serverRestMethods, proxyLoggingAttribute));
                }
            }
            return parsedRestMethods;
        }

        private AsyncHandler<string> CreateAsyncHandler(IConnectionData connectionData, IRestMethodInstance restMethodInstance, int resultCode, string resultText, Action onComplete, Action<Exception> onError)
        {
            return new AsyncHandler<string>(connectionData, response =>
            {
                // An empty or null result gives an empty body; otherwise the string is sent as
                // UTF-8 JSON with the reason phrase for the status code.
                _httpResponder.SendResponse(connectionData, resultCode, HttpConstants.GetReasonPhrase(resultCode), "application/json",
                    string.IsNullOrEmpty(response) ? new byte[0] : System.Text.Encoding.UTF8.GetBytes(response), () =>
                    {
                        // After the send completes, the connection is marked closed before
                        // onComplete runs, and the success entry is logged afterwards. Logout goes
                        // to the audit security log with the session's user, and every other use
                        // case goes to the audit activity log.
                        connectionData.State = ConnectionState.Closed;
                        onComplete();
                        if (restMethodInstance.LoggingUseCase == UseCase.Logout)
                        {
                            var message = $"User {connectionData.Session.BaseUser} logged out".AsInvariant();
                            ProductionLogUtils.LogInfoToAuditSecurityLog(_auditSecurityLog, connectionData, UseCase.Logout, message,"HandleRequest", SecurityClass.Security, resultCode, resultText);
                        }
                        else
                        {
                            ProductionLogUtils.LogInfoToAuditActivityLog(_auditActivityLog, connectionData, restMethodInstance.LoggingUseCase, "Handle Personal API request","HandleRequest", resultCode, resultText);
                        }
                    }, onError);
            }, onError);
        }
    }
}
