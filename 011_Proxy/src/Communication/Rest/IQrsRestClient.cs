/*
 * Client calls for notification registration, configuration, MIME types, users, certificates, load
 * balancing, licensing and log archiving. The notification calls, the service and node
 * configuration getters and GetMimeTypes run without a handler. Every other call delivers its
 * result through an AsyncHandler passed as its first argument.
 */
using System;
using System.Collections.Generic;
using Proxy.Core;
using Proxy.Domain.Model;
using Proxy.Notification;

namespace Proxy.Communication.Rest
{
    public interface IQrsRestClient
    {
        void UnregisterNotificationHandle(string handle);
        NotificationReturnValue RegisterNotificationEndpoint(string name, string endpoint);

        ProxyService GetLocalProxyService();
        ServerNodeConfiguration GetCentralServerNodeConfiguration();
        ServerNodeConfiguration GetLocalServerNodeConfiguration();

        IEnumerable<MimeType> GetMimeTypes();

        /// <summary>
        /// When omitted, fullFlag defaults to false.
        /// </summary>
        void GetUser(AsyncHandler<User> asyncHandler, string userDirectory, string userId, bool fullFlag = false);

        void GetProxyServiceCertificates(AsyncHandler<ProxyServiceCertificate[]> asyncHandler);
        void PostProxyServiceCertificate(AsyncHandler<ProxyServiceCertificate> asyncHandler, ProxyServiceCertificate certificate);
        void PutProxyServiceCertificate(AsyncHandler<ProxyServiceCertificate> asyncHandler, ProxyServiceCertificate certificate);
        void GetServerNodeConfiguration(AsyncHandler<ServerNodeConfiguration> asyncHandler, Guid id);
        void GetNodesWithEnabledPrintingServices(AsyncHandler<ServerNodeConfiguration[]> asyncHandler);

        void PostLoadBalancingRequest(
          AsyncHandler<LoadBalancingResultExtended> asyncHandler,
          LoadBalancingRequest loadBalancingRequest);

        /// <summary>
        /// Only this license request takes a precheck flag, which defaults to false. The login and
        /// user variants take just the request.
        /// </summary>
        void PostLicenseAccessRequest(
          AsyncHandler<AccessTypeResult> asyncHandler,
          AccessTypeRequest licenseAccessRequest,
          bool precheck = false);

        void PostLicenseLoginAccessRequest(
          AsyncHandler<AccessTypeResult> asyncHandler,
          AccessTypeRequest licenseAccessRequest);

        void PostLicenseUserAccessRequest(
          AsyncHandler<AccessTypeResult> asyncHandler,
          AccessTypeRequest licenseAccessRequest);

        /// <summary>
        /// files is a params array, so callers may pass any number of file names, including none.
        /// </summary>
        void ArchiveLogFiles(AsyncHandler asyncHandler, params string[] files);
    }
}
