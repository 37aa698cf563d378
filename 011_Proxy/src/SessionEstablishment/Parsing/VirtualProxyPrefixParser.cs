/*
 * Finds which virtual proxy prefix and which known proxy subpath a relative URL starts with. Parse
 * strips the query or fragment and one leading slash and URL-decodes the rest. It then tries each
 * candidate prefix in turn until one is followed by a known subpath or by nothing at all.
 * Candidates are either every repository prefix the URL starts with, ignoring case, or just the
 * caller's expected prefix. ParseAndFindVp runs Parse and looks the matched prefix up in the
 * repository, returning null when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Proxy;
using Proxy.Settings;

namespace Proxy.SessionEstablishment.Parsing
{
    [IoCSingleton]
    public class VirtualProxyPrefixParser : IVirtualProxyPrefixParser
    {
        private readonly IVirtualProxyRepository _virtualProxyRepository;
        private readonly IList<string> _validSubpaths;

        public VirtualProxyPrefixParser(IVirtualProxyRepository virtualProxyRepository)
        {
            if (virtualProxyRepository == null)
                throw new ArgumentNullException(nameof(virtualProxyRepository));
            _virtualProxyRepository = virtualProxyRepository;
            // Sorted longest first, so that when several subpaths share a start, FirstOrDefault
            // picks the longest one that fits the URL.
            _validSubpaths = ProxySubpaths.ForbiddenVirtualProxyPrefixes.OrderByDescending(subPath => subPath.Length)
                .ToList();
        }

        public bool Parse(string relativeUrl, out string prefix, out ProxySubpath proxySubpath)
        {
            return Parse(relativeUrl, null, out prefix, out proxySubpath);
        }

        public bool Parse(string relativeUrl, string expectedPrefix, out string prefix, out ProxySubpath proxySubpath)
        {
            proxySubpath = ProxySubpath.Unknown;
            prefix = String.Empty;
            if (relativeUrl == null) return false;
            var url = GetUrlDecodedTrimmedUrl(relativeUrl);
            return Parser(url, expectedPrefix, out prefix, out proxySubpath);
        }

        private bool Parser(string relativeUrl, string expectedPrefix, out string prefix, out ProxySubpath proxySubpath)
        {
            prefix = string.Empty;
            proxySubpath = ProxySubpath.Unknown;
            // An empty prefix in the repository passes the StartsWith filter for every URL.
            // Candidates are tried in the repository's order, not by length. An expected prefix is
            // used even if the URL does not start with it.
            var virtualProxyPrefixList = expectedPrefix == null
                ? _virtualProxyRepository.GetAllPrefixes()
                    .Where(virtualProxyPrefix =>
                        virtualProxyPrefix != null &&
                        relativeUrl.StartsWith(virtualProxyPrefix, StringComparison.OrdinalIgnoreCase))
                : new[] {expectedPrefix};

            foreach (var matchedPrefix in virtualProxyPrefixList)
            {
                prefix = matchedPrefix;
                // One leading slash was already removed, so for an empty prefix this only fires
                // when the decoded URL still begins with another slash.
                if (string.IsNullOrEmpty(prefix) && relativeUrl.StartsWith("/", StringComparison.Ordinal))
                {
                    proxySubpath = ProxySubpath.RootPath;
                    return true;
                }
                var startOfSubpath = string.IsNullOrEmpty(prefix) ? 0 : prefix.Length + 1;
                // The +1 skips the slash after the prefix. Example: prefix "hub" with "hub" or
                // "hub/" gives startOfSubpath 4, which is at least the length, so the URL
                // addresses the root.
                if (startOfSubpath >= relativeUrl.Length)
                {
                    // Nothing after the Virtual Proxy Prefix
                    proxySubpath = ProxySubpath.RootPath;
                    return true;
                }

                var relativeUrlSubpath = string.Empty;
                if (string.IsNullOrEmpty(prefix))
                {
                    relativeUrlSubpath = relativeUrl.Substring(startOfSubpath);
                }
                else if (relativeUrl.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
                {
                    relativeUrlSubpath = relativeUrl.Substring(startOfSubpath);
                }
                // A non-empty prefix that is not followed by '/' leaves the subpath empty, so this
                // candidate is skipped and the loop moves on.
                if (!string.IsNullOrEmpty(relativeUrlSubpath))
                {
                    // A subpath matches only as a whole segment: the remainder must equal it or
                    // continue with '/'.
                    var subpath =
                        _validSubpaths.FirstOrDefault(
                            subPath =>
                                relativeUrlSubpath.StartsWith(subPath, StringComparison.OrdinalIgnoreCase) &&
                                (subPath.Length == relativeUrlSubpath.Length ||
                                 relativeUrlSubpath.Substring(subPath.Length)
                                     .StartsWith("/", StringComparison.OrdinalIgnoreCase)));
                    // Single throws unless exactly one map entry has this subpath text.
                    proxySubpath =
                        subpath is null
                            ? ProxySubpath.Unknown
                            : ProxySubpaths.Map.Single(spath => spath.Value.Subpath.Equals(subpath)).Key;
                    if (proxySubpath != ProxySubpath.Unknown)
                    {
                        return true;
                    }
                }
            }
            // On failure, prefix still holds the last candidate tried, or is empty if there was
            // none.
            return false;
        }

        private static string GetUrlDecodedTrimmedUrl(string relativeUrl)
        {
            var queryStartIndex = relativeUrl.IndexOfAny(UrlConstants.StartOfFragmentOrQueryInUrl());
            if (queryStartIndex >= 0)
            {
                relativeUrl = relativeUrl.Substring(0, queryStartIndex);
            }
            if (relativeUrl.StartsWith("/", StringComparison.Ordinal))
            {
                relativeUrl = relativeUrl.Substring(1);
            }
            return HttpUtility.UrlDecode(relativeUrl);
        }

        public IVirtualProxy ParseAndFindVp(string relativeUrl)
        {
            string prefix;
            ProxySubpath proxySubpath;
            if (!Parse(relativeUrl, out prefix, out proxySubpath))
            {
                return null;
            }
            return _virtualProxyRepository.GetProxyFromPrefix(prefix);
        }
    }
}
