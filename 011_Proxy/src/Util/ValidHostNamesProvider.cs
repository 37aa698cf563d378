/*
 * Collects the names under which this machine can be addressed. These are its DNS name and the
 * part before the first dot, fixed loopback forms, and each address its DNS entry resolves to.
 * IPv6 addresses are also added in their ipv6-literal.net form. The list is rebuilt on every call
 * and may contain duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Communication.Security.Certificates;

namespace Proxy.Util
{
    [IoCSingleton]
    public class ValidHostNamesProvider : IValidHostNamesProvider
    {
        private readonly IDnsHandler _dnsHandler;

        public ValidHostNamesProvider(IDnsHandler dnsHandler)
        {
            if (dnsHandler == null)
            {
                throw new ArgumentNullException("dnsHandler");
            }
            _dnsHandler = dnsHandler;
        }

        public IEnumerable<string> GetValidHostNames()
        {
            var validHostNames = new List<string>();
            var dnsMachine = _dnsHandler.FindDnsMachineForLocalhost();
            var hostEntry = _dnsHandler.GetHostEntry(dnsMachine);

            validHostNames.AddRange(new[]
            {
                 dnsMachine,
                 GetMachineName(dnsMachine),
                 "localhost",
                 "127.0.0.1",
                 "::1",
                 "0--1.ipv6-literal.net"
            });

            // A null host entry, or one without addresses, leaves only the fixed names.
            if (hostEntry != null && hostEntry.AddressList.Length > 0)
            {
                Array.ForEach(hostEntry.AddressList, x =>
                {
                    validHostNames.Add(x.ToString());
                    var hostname = ConvertToIPv6WindowsLiteral(x);
                    if (hostname != null)
                    {
                        validHostNames.Add(hostname);
                    }
                });
            }

            return validHostNames;
        }

        /// <summary>
        /// Non-IPv6 addresses return null, so only their plain address string is added.
        /// </summary>
        private static string ConvertToIPv6WindowsLiteral(IPAddress ipAddress)
        {
            if (ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return null;
            }

            //IPv6 cannot be used as-is in Windows, it has to be converted into an IPv6 literal.
            //The replace logic below is applied to the address and calculates the IPv6 literal string based on a rule set.
            //https://msdn.microsoft.com/en-us/library/aa996553(v=exchg.80).aspx

            //TLDR:
            // ":"        -> "-"
            // "<zone id>"-> "s"
            // IF first character is "-":  "" -> "0"
            // "address"  -> "address.ipv6-literal.net"

            var convertedAddress = ipAddress.ToString().Replace(":", "-").Replace("%", "s");
            // After the replacements fe80::1%4 reads fe80--1s4 and ::1 reads --1; a leading dash
            // gets a 0 in front, giving 0--1.ipv6-literal.net, which matches the fixed entry
            // above.
            if (convertedAddress.StartsWith("-", StringComparison.OrdinalIgnoreCase))
            {
                convertedAddress = "0" + convertedAddress;
            }
            return convertedAddress + ".ipv6-literal.net";
        }

        private static string GetMachineName(string hostname)
        {
            // web01.corp.local gives web01, and a name with no dot is returned whole.
            return hostname.Split('.').ToList().First();
        }
    }
}
