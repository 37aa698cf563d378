/*
 * Groups the values one authentication pass carries: the resolved user and method, an incoming
 * ticket, and flags for check-only and replayed requests.
 */
using ModuleBase;

namespace Proxy.SessionEstablishment.Authentication
{
    internal class AuthenticationContext
    {
        public bool                 CheckAuthenticationOnly { get; set; }
        public BaseUser             User                    { get; set; }
        public string               AuthenticationMethod    { get; set; }
        public Ticket               IncomingTicket          { get; set; }
        public bool                 IsReplayedRequest       { get; set; }
    }
}
