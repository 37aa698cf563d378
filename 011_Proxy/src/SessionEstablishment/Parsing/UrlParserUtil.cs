/*
 * Static string helpers that read, rewrite and normalize relative URLs: parsing and rebuilding
 * query strings, stripping a virtual proxy prefix, and correcting prefix casing and a missing
 * trailing slash. Query edits follow one path: split at the first '?', edit a NameValueCollection,
 * then append its encoded form to the part before the '?'. CorrectUrlCasingAndFormat combines the
 * private helpers and reports whether the path changed, re-encoding the query only in that case.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.ExtendedFramework.Extensions;

namespace Proxy.SessionEstablishment.Parsing
{
    public class UrlParserUtil
    {
        #region Parse Query-string

        public static NameValueCollection ParseQueryString(string url)
        {
            var startIndex = url.IndexOf('?');

            // A '?' with nothing after it yields an empty substring and therefore no parameters; a
            // URL without '?' gets an empty case-insensitive collection.
            if (startIndex == -1 || url.Length == startIndex)
            {
                return new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            }
            return HttpUtility.ParseQueryString(url.Substring(startIndex + 1));
        }

        #endregion

        public static string StripQueryString(string url)
        {
            var startIndex = url.IndexOf('?');
            if (startIndex == -1)
            {
                return url;
            }
            return url.Substring(0, startIndex);
        }

        public static string AddQueryParameter(string url, string parameter, string value)
        {
            var parameters = ParseQueryString(url);
            // Add appends, so a parameter that is already present ends up with two values rather
            // than being replaced.
            parameters.Add(parameter, value);
            return StripQueryString(url) + parameters.ToUrlEncodedQueryString();
        }

        public static string RemoveQueryParameter(string url, string parameter)
        {
            // Pre-check: if the encoded name appears nowhere in the URL, ignoring case, the URL is
            // returned unchanged. A match anywhere, even in the path, leads to the full rebuild,
            // which re-encodes the remaining query.
            if (!url.Contains(HttpUtility.UrlEncode(parameter), StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            var parameters = ParseQueryString(url);
            parameters.Remove(parameter);
            return StripQueryString(url) + parameters.ToUrlEncodedQueryString();
        }

        public static string RemoveTicketParameter(string url)
        {
            return RemoveQueryParameter(url, "garvovexTicket");
        }

        public static string RemoveVirtualProxyPrefix(string virtualProxyPrefix, string url)
        {
            if (string.IsNullOrWhiteSpace(virtualProxyPrefix))
            {
                return url;
            }

            const string delimiter = "/";
            string virtualProxyPrefixUrlSegment = $"{delimiter}{virtualProxyPrefix}{delimiter}";

            var virtualProxyPrefixStartIndex =
                url.IndexOf(virtualProxyPrefixUrlSegment, StringComparison.OrdinalIgnoreCase);
            if (virtualProxyPrefixStartIndex == -1)
            {
                return url;
            }
            // The leading slash of the matched segment is kept. Example: prefix "hub" and
            // "/hub/app/x" give the segment "/hub/" at index 0 and indexAfterPrefix 5, and
            // Substring(4) returns "/app/x". A URL ending in "/hub" with no slash after it is not
            // matched and comes back unchanged.
            var indexAfterPrefix = virtualProxyPrefixStartIndex + virtualProxyPrefixUrlSegment.Length;
            return url.Substring(indexAfterPrefix - 1);
        }

        public static bool CorrectUrlCasingAndFormat(string relativeUrl, string virtualProxyPrefix, string subpath,
            out string resultUrl)
        {
            var hasVirtualProxyPrefix = !string.IsNullOrEmpty(virtualProxyPrefix);

            // Split up any query string from url.
            var queryStartIndex = relativeUrl.IndexOf('?');
            var hasQueryString = queryStartIndex > -1;
            var strippedUrl = relativeUrl;
            var queryPart = "";
            if (hasQueryString)
            {
                queryPart = "?" + UrlEncodeQueryString(relativeUrl.Substring(queryStartIndex + 1));
                strippedUrl = StripQueryString(relativeUrl);
            }

            // Correct url based on options
            var correctedUrl = TrailingSlashCorrection(strippedUrl, virtualProxyPrefix, subpath, hasVirtualProxyPrefix);
            if (hasVirtualProxyPrefix)
            {
                correctedUrl = VirtualProxyPrefixCasingCorrection(correctedUrl, virtualProxyPrefix);
            }

            // Only the path part is compared. When nothing changed, the original relativeUrl is
            // returned with its query exactly as received. Example: "/HUB/app?x=a b" with prefix
            // "hub" and subpath "app" becomes "/HUB/app/", then "/hub/app/", so the result is
            // "/hub/app/?x=a%20b" and true.
            var correctionsWereMade = !strippedUrl.Equals(correctedUrl, StringComparison.Ordinal);
            resultUrl = correctionsWereMade ? correctedUrl + queryPart : relativeUrl;
            return correctionsWereMade;
        }

        private static string UrlEncodeQueryString(string query)
        {
            var keyValuePairs = query.Split('&');
            var encodedKeyValuePairs = new string[keyValuePairs.Length];
            for (var i = 0; i < keyValuePairs.Length; i++)
            {
                var keyValuePair = keyValuePairs[i];
                var delimiterPosition = keyValuePair.IndexOf("=", StringComparison.Ordinal);
                // Each key and value is decoded before encoding, so input that is already encoded,
                // such as "%20", is not double-encoded. Only the first '=' splits key from value;
                // any later '=' is encoded as part of the value.
                encodedKeyValuePairs[i] =
                    delimiterPosition == -1
                        ?
                        // value has no key set.
                        HttpUtility.UrlEncode(HttpUtility.UrlDecode(keyValuePair))
                        :
                        HttpUtility.UrlEncode(HttpUtility.UrlDecode(keyValuePair.Substring(0, delimiterPosition))) +
                        "=" +
                        HttpUtility.UrlEncode(HttpUtility.UrlDecode(keyValuePair.Substring(delimiterPosition + 1)));
            }
            // UrlEncode turns spaces into '+' and encodes a literal plus as "%2b", so every '+'
            // left here stands for a space and is rewritten as "%20".
            return Regex.Replace(string.Join("&", encodedKeyValuePairs), "[+]", "%20", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Solves the case of:
        /// The Virtual Proxy is case sensitive in its URLs. Everything below 
        /// the Virtual Proxy Prefix is however case insensitive. To set a default 
        /// Virtual Proxy to increase useability we fix the casing on the Virtual Proxy Prefix.
        /// </summary>
        private static string VirtualProxyPrefixCasingCorrection(string url, string virtualProxyPrefix)
        {
            var virtualProxyPrefixEnd = "/" + virtualProxyPrefix;
            // Finds the first occurrence of "/" plus the prefix, ignoring case. If anything from
            // the start of the URL through the end of the prefix is uppercase, that whole span is
            // lowercased; the rest keeps its casing. Example: "/Hub/App" with prefix "hub" becomes
            // "/hub/App".
            var prefixStartIndex = url.IndexOf(virtualProxyPrefixEnd, StringComparison.CurrentCultureIgnoreCase);
            if (prefixStartIndex == -1)
            {
                return url;
            }
            var prefixEndIndex = prefixStartIndex +
                                 virtualProxyPrefixEnd.Length;
            var virtualProxyPrefixAndFirstSlash = url.Substring(0, prefixEndIndex);
            if (virtualProxyPrefixAndFirstSlash.Any(Char.IsUpper))
            {
                url = virtualProxyPrefixAndFirstSlash.ToLowerInvariant() + url.Substring(prefixEndIndex);
            }
            return url;
        }

        private static string TrailingSlashCorrection(string url, string virtualProxyPrefix, string subpath,
            bool hasVirtualProxyPrefix)
        {
            var fullSubpathAndPrefix = "/" + subpath;
            if (hasVirtualProxyPrefix)
            {
                fullSubpathAndPrefix = "/" + virtualProxyPrefix + fullSubpathAndPrefix;
            }
            // Only a URL that is exactly "/subpath" or "/prefix/subpath", ignoring case, gains a
            // slash. For example, "/hub/sense" with prefix "hub" and subpath "sense" becomes
            // "/hub/sense/"; anything longer is left alone.
            if (url.Equals(fullSubpathAndPrefix, StringComparison.OrdinalIgnoreCase))
            {
                url += "/";
            }
            return url;
        }
    }
}
