// Stand-in for the maker's shared framework: the local machine's names and addresses.
using System.Net;
using System.Net.Sockets;

namespace Garvovex.Sense.Communication.Security.Certificates
{
    public interface IDnsHandler
    {
        /// <summary>The fully qualified name of this machine, or its host name when no domain is known.</summary>
        string FindDnsMachineForLocalhost();

        /// <summary>The addresses of a host name, or null when it cannot be resolved.</summary>
        IPHostEntry GetHostEntry(string hostName);
    }

    public class DnsHandler : IDnsHandler
    {
        public string FindDnsMachineForLocalhost()
        {
            var hostName = Dns.GetHostName();
            try
            {
                var entry = Dns.GetHostEntry(hostName);
                if (!string.IsNullOrEmpty(entry.HostName) && entry.HostName.Contains("."))
                {
                    return entry.HostName;
                }
            }
            catch (SocketException)
            {
                // not resolvable: the plain host name is the best there is
            }
            var domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // Mono reports an unset domain as "(none)".
            return string.IsNullOrEmpty(domain) || domain == "(none)" || hostName.Contains(".") ? hostName : hostName + "." + domain;
        }

        public IPHostEntry GetHostEntry(string hostName)
        {
            try
            {
                return Dns.GetHostEntry(hostName);
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
