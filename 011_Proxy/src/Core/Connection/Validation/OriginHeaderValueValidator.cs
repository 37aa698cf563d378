using System;
using System.Collections.Generic;
using System.Linq;

using Proxy.Util;

namespace Proxy.Core.Connection.Validation
{
    public class OriginHeaderValueValidator : IOriginHeaderValueValidator
    {
        private readonly static char[] _owsChars = new char[] { ' ', '\t', '\r', '\n' };
        private readonly static char[] _spChar = new char[] { ' ' };
        private const string NULL_STR = "null";

        /// <summary>
        /// The header may carry several origins separated by spaces; every one must be valid for
        /// the result to be true.
        /// </summary>
        public bool HasCorrectOrigin(string originHeaderValue, IEnumerable<string> validHostNames, IEnumerable<string> whiteList)
        {
            if (string.IsNullOrWhiteSpace(originHeaderValue))
            {
                // A missing or blank Origin header is always rejected.
                return false;
            }

            // Optional whitespace shall be removed
            originHeaderValue = originHeaderValue.Trim(_owsChars);

            // this case should NOT happen normally as value 'null' shall be supplied without a scheme
            // https://html.spec.whatwg.org/multipage/browsers.html#origin states that the origin of a data document created from 'null'
            // shall be 'null' in such case. possibly due to the scheme-less hostname parsing that 'Uri'
            // performs if the scheme was not found.
            // reference: https://msdn.microsoft.com/en-us/library/dd920682%28v=vs.110%29.aspx when checking 'Uri' instances
            if (originHeaderValue == NULL_STR)
            {
                return false;
            }
         
            // Splitting on a single space uses RemoveEmptyEntries, so "a  b" yields two origins
            // rather than three.
            return ParseSerializedOrigins(originHeaderValue)
                .Select(ParseHostNamePart)
                .All(parsedHostname => HostNameWhitelistValidator.IsValidHostNameOrIp(parsedHostname, validHostNames, whiteList));
        }

        private static IEnumerable<string> ParseSerializedOrigins(string originHeaderValue)
        {
            return originHeaderValue.Split(_spChar, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// An origin that is not an absolute URI maps to an empty host name, which the whitelist
        /// validator then judges.
        /// </summary>
        private static string ParseHostNamePart(string serializedOrigin)
        {
            Uri uri;
            if (!Uri.TryCreate(serializedOrigin, UriKind.Absolute, out uri))
                return string.Empty;

            return uri.DnsSafeHost;
        }
    }
}
