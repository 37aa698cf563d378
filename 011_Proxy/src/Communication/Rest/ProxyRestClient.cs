using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;

using ModuleBase;

using Proxy.Core;
using Proxy.Util;

using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;

namespace Proxy.Communication.Rest
{
    /// <summary>
    /// Base class for all the Proxy REST Clients. Provides a common block for logging and administering the actual calls to the REST endpoint services.
    /// </summary>
    public abstract class ProxyRestClient
    {
        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;

        /// <summary>
        /// The client object that actually calls the REST point.
        /// </summary>
        private readonly IBaseRESTClient _baseRestClient;
        /// <summary>
        /// The URI for the service.
        /// </summary>
        protected readonly Uri _serviceUri;

        /// <summary>
        /// The service system log.
        /// </summary>
        protected readonly IQSLog _systemLog;
        /// <summary>
        /// The audit log.
        /// </summary>
        protected readonly IQSLog _auditLog;
        /// <summary>
        /// The service debug log.
        /// </summary>
        protected readonly IQSLog _serviceLog;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyRestClient"/> class.
        /// </summary>
        /// <param name="restClientFactory">The factory for the client objects that actually calls the REST point. </param>
        /// <param name="logManager">The log manager.</param>
        /// <param name="serviceUri">The service URI.</param>
        /// <exception cref="ArgumentNullException"><paramref name="restClientFactory" /> is null.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="logManager" /> is null.</exception>
        /// <exception cref="ArgumentNullException">Need a valid URI setting, not <c>null</c>.</exception>
        protected ProxyRestClient(IBaseRESTClientFactory restClientFactory, IQSLogManager logManager, Uri serviceUri)
        {
            // All three arguments are checked before any of them is used, so a half-built client
            // is never created.
            if (restClientFactory == null)
                throw new ArgumentNullException(nameof(restClientFactory));

            if (logManager == null)
                throw new ArgumentNullException(nameof(logManager));

            if (serviceUri == null)
                throw new ArgumentNullException(nameof(serviceUri));

            // A single underlying client is created per instance, bound to serviceUri, and every
            // call from this instance shares it.
            _baseRestClient = restClientFactory.Create(serviceUri);
            _serviceUri = serviceUri;
            _systemLog = logManager.GetLogger(Facility.System, _declaringType);
            _serviceLog = logManager.GetLogger(Facility.ServiceLog, _declaringType);
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
        }

        /// <summary>
        /// Creates the content of a HTTP header
        /// </summary>
        /// <param name="asyncHandler">optional async handler, needed to extract other headers</param>
        /// <returns>a list from key to value for the header, null if a header is not needed</returns>
        private IDictionary<string, string> HeadersToInject<TR>(AsyncHandler<TR> asyncHandler)
        {
            if (asyncHandler == null)
                return null;

            // ConnectionData headers take precedence. When ConnectionData is set, the BaseUser
            // header is never generated, even if BaseUser is also set.
            if (asyncHandler.ConnectionData != null)
                return asyncHandler.ConnectionData.InjectHeaders;

            if (asyncHandler.BaseUser != null)
                return GenerateUserHeader(asyncHandler.BaseUser.UserDirectory, asyncHandler.BaseUser.UserId);

            // A null return means no headers were derived from the handler. CallAsync may still
            // use the additional headers on their own.
            return null;
        }

        /// <summary>
        /// Generates the user header.
        /// </summary>
        /// <param name="userDirectory">The user directory.</param>
        /// <param name="userId">The userid.</param>
        /// <returns>A list of (header, value) pairs</returns>
        protected static IDictionary<string, string> GenerateUserHeader(string userDirectory, string userId)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Only one header is produced. Its value format is left to HttpConstants.
            result.Add("X-Garvovex-User", HttpConstants.GenerateUserHeaderValue(userDirectory, userId));
            return result;
        }

        /// <summary>
        /// Synchronously calls the REST API.
        /// </summary>
        /// <typeparam name="TR">The type to return.</typeparam>
        /// <param name="restCommand">The REST command.</param>
        /// <param name="method">The HTTP REST method to use.</param>
        /// <param name="jsonObject">The json object.</param>
        /// <param name="additionalHeaders">additional headers used to generate specific calls to the rest interface. 
        /// The connection-close calls need some additional headers to distinguish different calls</param>
        /// <returns>An array of the type that has been called for.</returns>
        protected TR CallSync<TR>(string restCommand, RESTMethod method, object jsonObject, IDictionary<string, string> additionalHeaders = null)
        {
            // The blocking collection is the hand-off point between the callback thread and this
            // waiting thread; the error path adds a value too, so the wait always ends on the
            // first callback rather than running to the time-out.
            BlockingCollection<TR> stopper = new BlockingCollection<TR>();

            Exception ex = null;

            var asyncHandler = new AsyncHandler<TR>(stopper.Add, e =>
            {
                // The exception is recorded before the default value is added, so by the time
                // TryTake returns, ex already holds the error and the rethrow below sees it.
                ex = e;
                stopper.Add(default(TR));
            });

            CallAsync(asyncHandler, restCommand, method, jsonObject, null, additionalHeaders);

            TR tr;
            // The wait is fixed at 10 seconds. If no callback arrives in that time, the call is
            // reported as a WebException with Timeout status, even if the request is still in
            // flight.
            if (!stopper.TryTake(out tr, TimeSpan.FromSeconds(10)))
                throw new WebException("Proxy REST Time-out", WebExceptionStatus.Timeout);

            // The rethrow comes after the take. A failed call therefore never returns default(TR)
            // to the caller.
            if (ex != null)
                throw ex;

            return tr;
        }

        /// <summary>
        /// Asynchronously calls the REST API.
        /// </summary>
        /// <typeparam name="TR">The type to return.</typeparam>
        /// <param name="handler">The handler for the REST Call Type.</param>
        /// <param name="restCommand">The REST command.</param>
        /// <param name="method">The HTTP Method to use.</param>
        /// <param name="jsonObject">The json object.</param>
        /// <param name="innerOnComplete">The method to Invoke for the inner level that then calls the <paramref name="handler"/>.OnComplete.</param>
        /// <param name="additionalHeaders">additional headers used to generate specific calls to the rest interface. 
        /// The connection-close calls need some additional headers to distinguish different calls</param>
        /// <returns>An array of the type that has been called for.</returns>
        protected void CallAsync<TR>(AsyncHandler<TR> handler, string restCommand, RESTMethod method, object jsonObject,
            Func<TR, TR> innerOnComplete, IDictionary<string, string> additionalHeaders = null)
        {
            Action<Exception> requestErrorHandler = ex =>
            {
                // The test compares exact types, so only a plain WebException gets the detailed
                // logging path. Subclasses of WebException go straight to OnError.
                if (ex.GetType() == typeof(WebException))
                    HandleWebException(handler, (WebException)ex);
                else
                    handler.OnError.Invoke(ex);
            };

            // The returned dictionary may be ConnectionData.InjectHeaders itself, in which case
            // the Put calls below add the extra headers to that shared dictionary.
            IDictionary<string, string> headersToInject = HeadersToInject(handler);
            //Add headers from additional headers
            if (additionalHeaders != null)
            {
                if (headersToInject == null)
                {
                    // When there are no handler headers, the caller's dictionary is passed on as
                    // it is.
                    headersToInject = additionalHeaders;
                }
                else
                {


                    foreach (var item in additionalHeaders)
                    {
                        // Put is used here, so additional headers are merged into the handler
                        // headers, with each one applied in turn.
                        headersToInject.Put(item);
                    }
                }
            }

            //Get Server Response
            switch (method)
            {
                case RESTMethod.Get:
                    _baseRestClient.GetAsync(
                        restCommand,
                        onComplete: response => HandleGetResponse(handler, innerOnComplete, response.ResponseStream, _baseRestClient),
                        onError: requestErrorHandler,
                        headers: headersToInject);
                    break;

                case RESTMethod.Post:
                    _baseRestClient.PostAsync(
                        restCommand,
                        jsonObject,
                        onComplete: result => HandlePostResponse(handler, innerOnComplete, result, _baseRestClient),
                        onError: requestErrorHandler,
                        headers: headersToInject);
                    break;

                case RESTMethod.Put:
                    _baseRestClient.PutAsync(
                        restCommand,
                        jsonObject,
                        onComplete: () => HandlePutDeleteResponse(handler, innerOnComplete),
                        onError: requestErrorHandler,
                        headers: headersToInject);
                    break;

                case RESTMethod.Delete:
                    _baseRestClient.DeleteAsync(
                        restCommand,
                        jsonObject,
                        onComplete: () => HandlePutDeleteResponse(handler, innerOnComplete),
                        onError: requestErrorHandler,
                        headers: headersToInject);
                    break;

                default:
                    // An unsupported method throws before any request is sent or logged.
                    throw new ArgumentOutOfRangeException("method");
            }

            // This logs the request line after it has been dispatched. The response may already
            // have been handled by the time this entry is written.
            _systemLog.Debug(new QpsLogData(handler.ConnectionData), Format.AsInvariant($"{RestVerb(method)} {_serviceUri.Host}:{_serviceUri.Port}/{restCommand}"));
        }

        private void HandleGetResponse<TR>(AsyncHandler<TR> handler, Func<TR, TR> innerOnComplete, Stream stream, IBaseRESTClient baseRestClient)
        {
            TR tr;
            using (StreamReader reader = new StreamReader(stream))
            {
                // The whole response body is read into memory and deserialized as TR. The using
                // block also disposes the response stream.
                tr = (TR)baseRestClient.Deserialize(reader.ReadToEnd(), typeof(TR));
            }

            // innerOnComplete lets a wrapper reshape the deserialized value before the caller's
            // handler sees it.
            if (innerOnComplete != null)
                tr = innerOnComplete(tr);

            handler.OnComplete.Invoke(tr);
        }

        private void HandlePostResponse<TR>(AsyncHandler<TR> handler, Func<TR, TR> innerOnComplete, string responseString, IBaseRESTClient baseRestClient)
        {
            var tr = (TR)baseRestClient.Deserialize(responseString, typeof(TR));

            if (innerOnComplete != null)
                tr = innerOnComplete(tr);

            handler.OnComplete.Invoke(tr);
        }

        private void HandlePutDeleteResponse<TR>(AsyncHandler<TR> handler, Func<TR, TR> innerOnComplete)
        {
            // PUT and DELETE return no body, so the handler receives default(TR), or whatever
            // innerOnComplete makes from it.
            var tr = default(TR);

            if (innerOnComplete != null)
                tr = innerOnComplete(tr);

            handler.OnComplete.Invoke(tr);
        }

        private void HandleWebException<TR>(AsyncHandler<TR> handler, WebException we)
        {
            if (we.Status == WebExceptionStatus.ProtocolError)
            {
                var stream = we.Response.GetResponseStream();
                if (stream != null)
                {
                    //Exception is caused by qrs and the error description will be retrieved
                    var streamReader = new StreamReader(stream);
                    // At most 256 characters of the remote error body are read. The rest is
                    // ignored.
                    var buffer = new char[256];
                    var result = streamReader.Read(buffer, 0, 256);
                    // The text is passed through FilterExternalErrorMessage and is written only to
                    // the system log, never to the handler.
                    var errorString = new string(buffer, 0, result).FilterExternalErrorMessage();
                    //user message
                    string formatString = $"Web exception: Protocol error: Response stream exists. Remote endpoint '{_serviceUri}'";
                    ProductionLogUtils.LogWarningToServiceLog(_serviceLog, null, UseCase.HttpResponseWarning, formatString, we.HResult, we.Message);
                    //admin message
                    _systemLog.InfoFormat("Message from remote endpoint at {0}: {1}", _serviceUri, errorString);
                    //do not leak this message                     
                    stream.Close();
                }
                else
                {
                    string formatString = $"Web exception: Protocol error: No response stream exists when contacting '{_serviceUri}'";
                    ProductionLogUtils.LogWarningToServiceLog(_serviceLog, null, UseCase.HttpResponseWarning, formatString, we.HResult, we.Message);
                    _systemLog.Warn("When contacting " + _serviceUri, we);
                }
            }
            else
            {
                string formatString = $"Web exception when contacting service uri {_serviceUri}";
                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, null, UseCase.HttpResponseWarning, formatString, we.HResult, we.Message);
                _systemLog.Error("When contacting " + _serviceUri, we);
            }
            // OnError is always invoked with the original WebException, whichever logging branch
            // ran.
            handler.OnError.Invoke(we);
        }

        /// <summary>
        /// Returns the name of the REST method being used.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <returns>
        /// The name of the REST method (upper case)
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">method</exception>
        /// <remarks>May need to be updated if more methods are supported by the inner client.</remarks>
        private static string RestVerb(RESTMethod method)
        {
            switch (method)
            {
                case RESTMethod.Get:
                    return "GET";

                case RESTMethod.Post:
                    return "POST";

                case RESTMethod.Put:
                    return "PUT";

                case RESTMethod.Delete:
                    return "DELETE";

                default:
                    throw new ArgumentOutOfRangeException("method");
            }
        }

        /// <summary>
        /// The shared service-account identity is used for calls made on behalf of the proxy itself
        /// rather than an end user.
        /// </summary>
        protected static IDictionary<string, string> GenerateProxyServiceAccountHeader()
        {
            return ProxyRestClient.GenerateUserHeader("INTERNAL", CommunicationConstants.GetServiceAccountUserId(GarvovexSenseService.Proxy));
        }
    }
}
