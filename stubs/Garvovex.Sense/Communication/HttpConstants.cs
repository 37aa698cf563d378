// Stand-in for the maker's shared framework: reason phrases and the values of the X-Garvovex-*
// headers the proxy adds to the requests it forwards.
using System;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.Communication.Communication.Proxy;

namespace Garvovex.Sense.Communication.Communication
{
    public static class HttpConstants
    {
        /// <summary>The reason phrase of a status code (RFC 7231 and 6585), or "Unknown".</summary>
        public static string GetReasonPhrase(int statusCode)
        {
            switch (statusCode)
            {
                case 100: return "Continue";
                case 101: return "Switching Protocols";
                case 200: return "OK";
                case 201: return "Created";
                case 202: return "Accepted";
                case 204: return "No Content";
                case 301: return "Moved Permanently";
                case 302: return "Found";
                case 303: return "See Other";
                case 304: return "Not Modified";
                case 307: return "Temporary Redirect";
                case 308: return "Permanent Redirect";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 406: return "Not Acceptable";
                case 408: return "Request Timeout";
                case 409: return "Conflict";
                case 410: return "Gone";
                case 411: return "Length Required";
                case 412: return "Precondition Failed";
                case 413: return "Payload Too Large";
                case 415: return "Unsupported Media Type";
                case 426: return "Upgrade Required";
                case 429: return "Too Many Requests";
                case 431: return "Request Header Fields Too Large";
                case 500: return "Internal Server Error";
                case 501: return "Not Implemented";
                case 502: return "Bad Gateway";
                case 503: return "Service Unavailable";
                case 504: return "Gateway Timeout";
                default: return "Unknown";
            }
        }

        /// <summary>The X-Garvovex-User value: "UserDirectory=DIR; UserId=ID".</summary>
        public static string GenerateUserHeaderValue(string userDirectory, string userId)
            => "UserDirectory=" + userDirectory + "; UserId=" + userId;

        /// <summary>The X-Garvovex-ProxyId value: "ProxyId=GUID; Prefix=PREFIX; RouteType=ROUTE".</summary>
        public static string GenerateProxyHeaderValue(Guid proxyId, string prefix, ProxyRouteType routeType)
            => "ProxyId=" + proxyId.ToString("D") + "; Prefix=" + (prefix ?? string.Empty) + "; RouteType=" + routeType;

        public static bool ParseProxyHeaderValue(string value, out Guid proxyId, out string prefix, out ProxyRouteType routeType)
        {
            proxyId = Guid.Empty;
            prefix = string.Empty;
            routeType = default(ProxyRouteType);
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            var parts = value.Split(';')
                .Select(p => p.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
            if (!parts.TryGetValue("ProxyId", out var id) || !Guid.TryParse(id, out proxyId)
                || !parts.TryGetValue("RouteType", out var route) || !Enum.TryParse(route, out routeType))
            {
                proxyId = Guid.Empty;
                routeType = default(ProxyRouteType);
                return false;
            }
            prefix = parts.TryGetValue("Prefix", out var p2) ? p2 : string.Empty;
            return true;
        }

        /// <summary>The X-Garvovex-Capabilities value: the capabilities separated by commas.</summary>
        public static string GenerateCapabilitiesHeaderValue(IEnumerable<string> capabilities)
            => string.Join(",", capabilities ?? Enumerable.Empty<string>());
    }

    public static class UrlConstants
    {
        /// <summary>The characters that end the path of a URL: the start of its query or fragment.</summary>
        public static char[] StartOfFragmentOrQueryInUrl() => new[] { '?', '#' };
    }
}
