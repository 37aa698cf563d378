/*
 * Declares creating a Ticket for a BaseUser and consuming a Ticket by its string id.
 */
using ModuleBase;

namespace Proxy.SessionEstablishment.Authentication
{
    public interface ITicketValidator
    {
        Ticket ConsumeTicket(string ticketId);
        Ticket CreateTicket(BaseUser user);
    }
}
