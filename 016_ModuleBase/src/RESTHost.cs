/*
 * Hosts a service object as a WCF REST service over HTTPS with client-certificate authentication.
 * Run first registers the SSL binding through SslHandler, then adds an endpoint for each
 * service-contract interface of the object and opens the host. When standalone, Run then blocks
 * until Dispose sets the shared _closed flag. HandleReq wraps each operation: it checks that the
 * XSRF key sent in a header matches the one in the query string and turns failures into HTTP
 * status codes.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Threading;
using ModuleBase;

namespace ModuleBase
{
    public sealed class RESTHost : IDisposable
    {
        public const string XRF_HEADER = @"X-Garvovex-XrfKey";
        public const string xrfKey = @"xrfkey";

        private readonly ArgsHandler _argsHandler;

        private readonly object _moduleImpl;

        private readonly string _moduleName;

        /// <summary>
        /// Volatile because Run's standalone loop reads it while Dispose sets it; that loop ends
        /// only when another thread calls Dispose.
        /// </summary>
        private volatile bool _closed;
        private WebServiceHost _host;

        /// <summary>
        /// Run blocks until Dispose is called from elsewhere or Run fails, after which the using
        /// block closes the host.
        /// </summary>
        public static void StartStandalone(string moduleName, object moduleImpl, ArgsHandler argsHandler)
        {
            using (var host = new RESTHost(moduleName, moduleImpl, argsHandler))
            {
                host.Run(true);
            }
        }

        public RESTHost(string moduleName, object moduleImpl, ArgsHandler argsHandler)
        {
            _moduleName = moduleName;
            _moduleImpl = moduleImpl;
            _argsHandler = argsHandler;
            Console.WriteLine(moduleName + @" created");
        }

        public void Run(bool isStandalone)
        {
            Console.WriteLine(@"Starting " + _moduleName);

            try
            {
                // Without a service certificate no binding is registered, and Run returns without
                // opening a host.
                if (!SslHandler.RegSsl(_argsHandler))
                {
                    return;
                }

                var uri = new UriBuilder("https", CertificateHandler.GetMachineName(), _argsHandler.HttpsPort).Uri;
                _host = new WebServiceHost(_moduleImpl, uri);

                var webHttpBinding = new WebHttpBinding(WebHttpSecurityMode.Transport);
                webHttpBinding.Security.Mode = WebHttpSecurityMode.Transport;
                webHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
                // Only interfaces that carry ServiceContractAttribute directly get an endpoint,
                // each at the base address with the same transport binding, which requires a
                // client certificate.
                foreach (Type contract in _moduleImpl.GetType().GetInterfaces())
                {
                    if (contract.IsDefined(typeof(ServiceContractAttribute), false))
                    {
                        _host.AddServiceEndpoint(contract, webHttpBinding, "").Behaviors.Add(new JsonBodyBehavior());
                    }
                }

                // Metadata is served by HTTPS GET at the base URI.
                _host.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpsGetEnabled = true, HttpsGetUrl = uri });
                _host.Open();

                Console.WriteLine(_moduleName + @" listening on " + uri);

                if (isStandalone)
                {
                    while (!_closed)
                    {
                        // Polls the flag every 500 ms.
                        Thread.Sleep(500);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are written to the console and swallowed, so Run returns normally to its
                // caller.
                Console.WriteLine(@"An exception occurred: {0}", ex.Message);
                Console.WriteLine(@"Try running the application with administrator privileges");
            }
        }

        public void Dispose()
        {
            Console.WriteLine(@"Stopping " + _moduleName);
            // Setting the flag first lets a blocked Run loop exit; the host is closed only if Run
            // got as far as creating it.
            _closed = true;

            if (_host != null)
            {
                _host.Close();
            }

            Console.WriteLine(_moduleName + @" stopped");
        }

        /// <summary>
        /// The inner try covers both the XSRF check and req itself. A WebException thrown by req
        /// maps to its status, and any other exception becomes 500. On any failure the response
        /// status and description are set and default(T) is returned.
        /// </summary>
        public static T HandleReq<T>(Func<T> req) {
          HttpStatusCode status;
          string msg;
          try {
            try {
              bool xsrfPassed;
              try {
                var requestContext = WebOperationContext.Current.IncomingRequest;
                var headerValue = requestContext.Headers[XRF_HEADER];
                var queryValue = requestContext.UriTemplateMatch.QueryParameters[xrfKey];
                // A missing header leaves headerValue null, so Equals throws and the check fails,
                // as it also does outside a request context. Example: header "abc" with
                // ?xrfkey=abc passes, while ?xrfkey=abd gets 403.
                xsrfPassed = headerValue.Equals(queryValue);
              } catch (Exception) {
                xsrfPassed = false;
              }
              if (xsrfPassed) {
                return req();
              }
              msg = "XSRF prevention check failed. Possible XSRF discovered.";
              status = HttpStatusCode.Forbidden;
            } catch (WebException ex) {
              msg = ex.Message;
              // Only 404 and 405 are mapped, and any other code gives 500; if Data lacks
              // "StatusCode", the cast throws and the outer catch returns 500 with that message.
              switch ((int)ex.Data["StatusCode"]) {
                case 404:
                  status = HttpStatusCode.NotFound;
                  break;
                case 405:
                  status = HttpStatusCode.MethodNotAllowed;
                  break;
                default:
                  status = HttpStatusCode.InternalServerError;
                  break;
              }
            }
          } catch (Exception ex) {
            status = HttpStatusCode.InternalServerError;
            msg = ex.Message;
          }
          // Mono's System.ServiceModel.Web has no WebFaultException<T>: the status is set on the response.
          var response = WebOperationContext.Current.OutgoingResponse;
          response.StatusCode = status;
          response.StatusDescription = msg;
          return default(T);
        }
    }
}
