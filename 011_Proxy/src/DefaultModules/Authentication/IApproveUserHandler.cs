/*
 * Approves a BaseUser either on an HttpListenerContext or by target id. The target-id form returns
 * a TicketResponse and takes an optional virtual proxy.
 */
using ModuleBase;
using AuthenticationLogic;
using System.Net;

namespace Proxy.DefaultModules.Authentication
{
    public interface IApproveUserHandler
    {
        void Approve(HttpListenerContext context, BaseUser user);
        TicketResponse ApproveThrowBackendException(string targetId, BaseUser user, string optionalVp = null);
    }
}
