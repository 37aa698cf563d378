/*
 * Declares a single parameterless call that returns the next ticket as a string.
 */
using Proxy.Monitoring;
using Garvovex.Sense.Logging;

namespace Proxy.SessionEstablishment.Authentication
{
    public interface ITicketGenerator
    {
        string NextTicket ();
    }
}
