/*
 * Lists every unicast IP address on every network interface the machine reports, flattened into
 * one array, with no filtering by interface state or address family.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Garvovex.Sense.Common.Ioc.Attributes;

namespace Proxy.Util
{
    [IoCSingleton]
    public class NetworkWrapper : INetworkWrapper
    {
        public virtual IPAddress[] GetAllEndPoints()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(f => f.GetIPProperties().UnicastAddresses)
                .Select(f => f.Address)
                .ToArray();
        }
    }
}
