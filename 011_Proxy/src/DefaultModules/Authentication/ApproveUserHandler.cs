using System;
using System.Linq;
using System.Net;
using System.Reflection;
using AuthenticationLogic;
using ModuleBase;
using Proxy.SessionEstablishment.Authentication;
using Proxy.Settings;
using Garvovex.Sense.Common.Exceptions;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;

namespace Proxy.DefaultModules.Authentication
{
    /// <summary>
    /// Hands an authenticated user a ticket of the virtual proxy the target belongs to. The login
    /// module redirects the browser to the target with the ticket; the ticket API answers it.
    /// </summary>
    public class ApproveUserHandler : IApproveUserHandler
    {
        public const string TicketParameter = "garvovexTicket";
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        private readonly IVirtualProxyRepository _virtualProxyRepository;
        private readonly IClientTargetUriMap _clientTargetUriMap;
        private readonly IQSLog _auditLog;

        public ApproveUserHandler(IVirtualProxyRepository virtualProxyRepository, IClientTargetUriMap clientTargetUriMap, IQSLogManager logManager)
        {
            _virtualProxyRepository = virtualProxyRepository;
            _clientTargetUriMap = clientTargetUriMap;
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
        }

        /// <summary>
        /// Redirects (302) to the target of the request's targetId with a new ticket; an unknown
        /// targetId gets 400.
        /// </summary>
        public void Approve(HttpListenerContext context, BaseUser user)
        {
            var targetUri = _clientTargetUriMap.GetAndRemoveTargetUri(context.Request.QueryString["targetId"]);
            if (targetUri == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                context.Response.Close();
                return;
            }

            var ticket = VirtualProxyOf(targetUri).TicketValidator.CreateTicket(user);
            _auditLog.InfoFormat("User {0} approved by the login module, ticket {1}", user, ticket.Id);
            var redirect = new UriBuilder(targetUri).AddQueryParameter(TicketParameter, ticket.Id, forceAdd: true).Uri;
            context.Response.Redirect(redirect.ToString());
            context.Response.Close();
        }

        /// <summary>
        /// A ticket of the named virtual proxy (the default one when none is named); an unknown
        /// virtual proxy gives 404, an unknown targetId 400.
        /// </summary>
        public TicketResponse ApproveThrowBackendException(string targetId, BaseUser user, string optionalVp = null)
        {
            var prefix = optionalVp ?? string.Empty;
            if (!_virtualProxyRepository.ContainsPrefix(prefix))
            {
                throw BackendException.NotFound(() => "Unknown virtual proxy: " + prefix);
            }

            Uri targetUri = null;
            if (!string.IsNullOrEmpty(targetId))
            {
                targetUri = _clientTargetUriMap.GetTargetUri(targetId) ?? throw BackendException.BadRequest(() => "Unknown targetId: " + targetId);
            }

            var ticket = _virtualProxyRepository.GetProxyFromPrefix(prefix).TicketValidator.CreateTicket(user);
            return new TicketResponse(user, ticket.Id, targetUri);
        }

        /// <summary>
        /// The virtual proxy whose prefix is the target path's first segment, else the default one.
        /// </summary>
        private IVirtualProxy VirtualProxyOf(Uri targetUri)
        {
            var firstSegment = targetUri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            return _virtualProxyRepository.GetProxyFromPrefix(_virtualProxyRepository.ContainsPrefix(firstSegment) ? firstSegment : string.Empty);
        }
    }
}
