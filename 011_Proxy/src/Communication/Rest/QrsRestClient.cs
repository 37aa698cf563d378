/*
 * Client for the qrs REST endpoints the proxy calls: notifications, MIME types, users, proxy
 * service certificates, server node configurations, load balancing, license access and log
 * archiving. Each method builds a relative URL and goes through the base class. CallSync blocks up
 * to ten seconds and rethrows any reported error. CallAsync reports to an AsyncHandler. Most calls
 * add the proxy service-account user header. The license calls add none, so their headers come
 * only from the handler's connection data or user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using Proxy.Core;
using Proxy.Domain.Model;
using Proxy.Notification;

using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Logging;

namespace Proxy.Communication.Rest
{
    public class QrsRestClient : ProxyRestClient, IQrsRestClient
    {
        public QrsRestClient(IBaseRESTClientFactory restClientFactory,
            IQSLogManager logManager, Uri serviceUri)
            : base(restClientFactory, logManager, serviceUri)
        {
        }

        public void UnregisterNotificationHandle(string handle)
        {
            const string VERSION = "qrs/notification?handle=";
            string uri = VERSION + handle;
            // A blocking delete with an empty-string body. The result is discarded, but a timeout
            // or error still throws from CallSync.
            CallSync<object>(uri, RESTMethod.Delete, string.Empty, GenerateProxyServiceAccountHeader());
        }

        public NotificationReturnValue RegisterNotificationEndpoint(string name, string endpoint)
        {
            string uri = "qrs/notification" + "?name=" + name;
            // The endpoint string is posted as the JSON body, while the name travels in the query
            // string. The call blocks until the reply is deserialized.
            return CallSync<NotificationReturnValue>(uri, RESTMethod.Post, endpoint, GenerateProxyServiceAccountHeader());
        }

        public IEnumerable<MimeType> GetMimeTypes()
        {
            const string endpoint = "/qrs/mimetype";
            // A blocking call. The deserialized array is returned directly as the enumerable.
            return CallSync<MimeType[]>(endpoint, RESTMethod.Get, null, GenerateProxyServiceAccountHeader());
        }

        /// <summary>
        /// Asynchronous user call.
        /// </summary>
        /// <param name="asyncHandler">The <see cref="AsyncHandler"/> to use with the service call.</param>
        /// <param name="userDirectory">The user directory.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="fullFlag">if set to <c>true</c> then a full record is required.</param>
        public void GetUser(AsyncHandler<User> asyncHandler, string userDirectory, string userId, bool fullFlag = false)
        {
            // With fullFlag set, the /full variant is queried. For example, directory D and id u
            // give /qrs/user/full?filter=userDirectory%20eq%20'D'%20and%20userId%20eq%20'u'.
            var fullString = fullFlag ? "/full" : "";
            var filter = $"/qrs/user{fullString}?filter=" +
                         "userDirectory%20eq%20'" + HttpUtility.UrlEncode(userDirectory) + "'" +
                         "%20and%20" +
                         "userId%20eq%20'" + HttpUtility.UrlEncode(userId) + "'";

            // The server answers with an array, and only its first element is passed on, or null
            // when it is empty. An exception thrown by the caller's OnComplete is routed to the
            // caller's OnError instead of escaping.
            var innerAsyncHandler = new AsyncHandler<User[]>(users =>
            {
                try
                {
                    asyncHandler.OnComplete(users.FirstOrDefault());
                }
                catch (Exception e)
                {
                    asyncHandler.OnError(e);
                }
            }, exception =>
            {
                asyncHandler.OnError(exception);
            });

            CallAsync(innerAsyncHandler, filter, RESTMethod.Get, null, null, GenerateProxyServiceAccountHeader());
        }

        public void GetProxyServiceCertificates(AsyncHandler<ProxyServiceCertificate[]> asyncHandler)
        {
            const string endpoint = "qrs/proxyservicecertificate/full";
            // The caller's handler is passed straight through, so it receives the whole
            // deserialized certificate array.
            CallAsync(asyncHandler, endpoint, RESTMethod.Get, null, null, GenerateProxyServiceAccountHeader());
        }

        public void PostProxyServiceCertificate(AsyncHandler<ProxyServiceCertificate> asyncHandler, ProxyServiceCertificate certificate)
        {
            const string endpoint = "qrs/proxyservicecertificate";
            CallAsync(asyncHandler, endpoint, RESTMethod.Post, certificate, null, GenerateProxyServiceAccountHeader());
        }

        public void PutProxyServiceCertificate(AsyncHandler<ProxyServiceCertificate> asyncHandler, ProxyServiceCertificate certificate)
        {
            // The certificate's ID forms the resource path, and the same object is sent as the
            // body.
            string endpoint = $"qrs/proxyservicecertificate/{certificate.ID}";
            CallAsync(asyncHandler, endpoint, RESTMethod.Put, certificate, null, GenerateProxyServiceAccountHeader());
        }

        public void GetServerNodeConfiguration(AsyncHandler<ServerNodeConfiguration> asyncHandler, Guid id)
        {
            CallAsync(asyncHandler, $"qrs/servernodeconfiguration/{id}", RESTMethod.Get, null, null, GenerateProxyServiceAccountHeader());
        }

        public ProxyService GetLocalProxyService()
        {
            return CallSync<ProxyService>("qrs/proxyservice/local", RESTMethod.Get, null, GenerateProxyServiceAccountHeader());
        }

        private string GetNodesEndpoint(string filter)
        {
            // A null filter returns the unfiltered full node list. A filter must already be
            // URL-encoded, as in isCentral%20eq%20true.
            return "qrs/servernodeconfiguration/full" + (filter == null ? "" : "?filter=" + filter);
        }

        public ServerNodeConfiguration GetCentralServerNodeConfiguration()
        {
            // Returns the first central node, or null when the filtered list is empty.
            return CallSync<ServerNodeConfiguration[]>(
                GetNodesEndpoint("isCentral%20eq%20true"), RESTMethod.Get, null, GenerateProxyServiceAccountHeader()).FirstOrDefault();
        }

        public ServerNodeConfiguration GetLocalServerNodeConfiguration()
        {
            // Two blocking calls in sequence, each allowed up to ten seconds. The local repository
            // service supplies the node ID, which then filters the node list.
            var repositoryService = CallSync<RepositoryService>("qrs/repositoryservice/local", RESTMethod.Get, null, GenerateProxyServiceAccountHeader());
            if (repositoryService == null) return null;
            // The Guid is formatted unquoted into the filter, giving ID%20eq%20 followed by the
            // ID.
            string filter = "ID%20eq%20" + repositoryService.ServerNodeConfiguration.ID;
            var result = CallSync<ServerNodeConfiguration[]>(GetNodesEndpoint(filter), RESTMethod.Get, null, GenerateProxyServiceAccountHeader());
            return result.FirstOrDefault();
        }

        public void GetNodesWithEnabledPrintingServices(AsyncHandler<ServerNodeConfiguration[]> asyncHandler)
        {
            CallAsync(asyncHandler, GetNodesEndpoint("printingEnabled%20eq%20true"), RESTMethod.Get, null, null, GenerateProxyServiceAccountHeader());
        }

        public void PostLoadBalancingRequest(AsyncHandler<LoadBalancingResultExtended> asyncHandler, LoadBalancingRequest loadBalancingRequest)
        {
            CallAsync(asyncHandler, "qrs/loadbalancing/validnodes/extended", RESTMethod.Post, loadBalancingRequest, null, GenerateProxyServiceAccountHeader());
        }

        public void PostLicenseAccessRequest(AsyncHandler<AccessTypeResult> asyncHandler, AccessTypeRequest licenseAccessRequest, bool precheck = false)
        {
            // With precheck the request gets ?precheck=true. Otherwise the bare path is used.
            var precheckParam = precheck ? "?precheck=true" : string.Empty;
            CallAsync(asyncHandler, "qrs/license/requestaccesstype" + precheckParam, RESTMethod.Post, licenseAccessRequest, null, null);
        }

        public void PostLicenseLoginAccessRequest(AsyncHandler<AccessTypeResult> asyncHandler, AccessTypeRequest licenseAccessRequest)
        {
            CallAsync(asyncHandler, "/qrs/license/requestloginaccesstype?client=SenseProxy", RESTMethod.Post, licenseAccessRequest, null, null);
        }

        public void PostLicenseUserAccessRequest(AsyncHandler<AccessTypeResult> asyncHandler, AccessTypeRequest licenseAccessRequest)
        {
            CallAsync(asyncHandler, "/qrs/license/requestuseraccesstype?client=SenseProxy", RESTMethod.Post, licenseAccessRequest, null, null);
        }

        /// <summary>
        /// Adapts a result-less handler. The string[] response is ignored, and only completion or
        /// failure is forwarded.
        /// </summary>
        public void ArchiveLogFiles(AsyncHandler asyncHandler, params string[] files)
        {
            // This call is asynchronous, and completion or errors are reported to the asyncHandler.
            var innerAsyncHandler = new AsyncHandler<string[]>(result =>
            {
                try
                {
                    asyncHandler.OnComplete();
                }
                catch (Exception e)
                {
                    asyncHandler.OnError(e);
                }
            }, exception =>
            {
                asyncHandler.OnError(exception);
            });

            // The service name in the path selects which service's rolled logs are archived. The
            // file names are posted as the body.
            CallAsync(innerAsyncHandler, $"qrs/log/rolled/{GarvovexSenseService.Proxy}", RESTMethod.Post, files, null, GenerateProxyServiceAccountHeader());
        }

    }
}
