/*
 * Extension methods that fill in response headers for responses the proxy builds itself and for
 * cached content. SetOrdinaryResponseHeaders applies three steps in this order: a pending
 * Set-Cookie from the connection, the virtual proxy's additional response headers, and the CORS
 * headers derived from the request origin. AddAgeHeader writes a cached item's age in whole
 * seconds.
 */
using System;
using System.Globalization;
using Proxy.Communication.Cache;
using Proxy.Core.Connection;
using Proxy.Core.Connection.Validation;
using Proxy.Util;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Logging;

namespace Proxy.Communication.Http
{
    public static class HttpResponseHeadersExtensions
    {
        public static void SetOrdinaryResponseHeaders(this IHttpResponseHeaders headers, IConnectionData connectionData, IConnectionDataValidator connectionDataValidator)
        {
            SetCookie(headers, connectionData);
            AddAdditionalHeaders(headers, connectionData);
            AddAccessControlAllowOriginHeader(headers, connectionData, connectionDataValidator);
        }

        private static void SetCookie(this IHttpResponseHeaders headers, IConnectionData connectionData)
        {
            if (connectionData.ResponseSetCookie != null)
            {
                headers.AddSetCookie(connectionData.ResponseSetCookie);
                // The pending cookie is consumed; clearing it keeps it from being sent again on a
                // later response that uses the same connection data.
                connectionData.ResponseSetCookie = null;
            }
        }

        public static void AddAdditionalHeaders(this IHttpResponseHeaders headers, IConnectionData connectionData)
        {
            // Without a virtual proxy there are no configured additional headers to add.
            if (connectionData.VirtualProxy == null)
            {
                return;
            }

            foreach (var key in connectionData.VirtualProxy.AdditionalResponseHeaders.AllKeys)
            {
                var value = connectionData.VirtualProxy.AdditionalResponseHeaders[key];
                // Headers already present win. A configured header with the same name is skipped
                // and recorded as a warning in the audit log.
                if (!headers.ContainsKey(key))
                {
                    headers[key] = value;
                }
                else
                {
                    connectionData.AuditLog.Warn(new AuditLogData(connectionData, null, null, null), $"Cannot add additional response header {key}: {value} since a header with that name is already set.");
                }
            }
        }

        public static void AddAccessControlAllowOriginHeader(this IHttpResponseHeaders headers, IConnectionData connectionData, IConnectionDataValidator validator)
        {
            // The credentials and origin headers are set only when the validator yields a raw
            // origin, and that origin is echoed back.
            var requestOriginHeader = validator.TryGetRawOrigin(connectionData, out string rawOrigin);
            if (!requestOriginHeader)
                return;
            headers["Access-Control-Allow-Credentials"] = "true";
            headers["Access-Control-Allow-Origin"] = rawOrigin;
        }

        public static void AddAgeHeader(this IHttpResponseHeaders headers, CachedHttpItem staticContent)
        {
            // The age is rounded up to whole seconds, so 70.2 s is sent as 71.
            var ageSeconds = (long)Math.Ceiling(staticContent.Age.TotalSeconds);
            headers["Age"] = ageSeconds.ToString(CultureInfo.InvariantCulture);
        }
    }
}
