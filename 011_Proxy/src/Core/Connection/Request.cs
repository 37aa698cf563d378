/*
 * Wraps one client HTTP request: its headers, query string, proxy prefix and subpath, request
 * type, and the client stream used for reading a form body. It derives the effective host,
 * protocol and origin, preferring forwarded values over local ones. It builds URIs under the proxy
 * prefix, and it reads session ids from the named session cookie, including a prefixed
 * header-authentication form.
 */
namespace Proxy.Core.Connection
{
    using System;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Web;
    using Proxy.Util;
    using Garvovex.Sense.Communication.Communication;
    using Garvovex.Sense.Communication.Communication.Header;
    using Garvovex.Sense.Communication.Communication.Proxy;
    using Garvovex.Sense.ExtendedFramework.Extensions;

    public class Request
    {
        /// <summary>
        /// Read only by GetFormFields to pull the POST body.
        /// </summary>
        private readonly IAsyncStream _clientStream;

        /// <summary>
        /// Cache for parsed form fields. It is set only when a body read is attempted.
        /// </summary>
        private NameValueCollection _formFields;

        public Request(
            // HTTP request headers as received from client
            IHttpRequestHeaders headers = null,
            // Query string portion of the HTTP request URL as parsed by the client
            NameValueCollection queryString = null,
            // Proxy subpath the client has selected (hub, qmc, resource)
            ProxySubpath subpath = ProxySubpath.None,
            // Proxy prefix set on the virtual proxy of the QPS instance
            string proxyPrefix = null,
            // Proxy request type inferred by the PM
            ProxyRequestType requestType = ProxyRequestType.None,
            bool secureRequest = true,
            // Used to read the entire body of the request
            IAsyncStream clientStream = null)
        {
            _clientStream = clientStream;
            Headers = headers ?? new HttpRequestHeaders();
            // When no forwarded header object is supplied, one is built from the X-Forwarded-Host
            // and X-Forwarded-Proto headers, so Forwarded is non-null after construction.
            Headers.Forwarded = Headers.Forwarded ?? CreateForwardedHeader();
            ProxyPrefix = proxyPrefix ?? string.Empty;
            ProxySubpath = subpath;
            QueryString = queryString ?? new NameValueCollection();
            Type = requestType;
            SessionCookieName = string.Empty;
            SecureRequest = secureRequest;
            // A new GUID per request. It feeds the trace header that ConnectionData injects.
            PacketId = Guid.NewGuid();
        }

        public Guid PacketId { get; }

        /// <summary>
        /// Empty until assigned, and cookie lookups return nothing while it is empty.
        /// </summary>
        public string SessionCookieName { get; set; }

        public string CookieSessionId
        {
            get
            {
                if (Headers != null && !string.IsNullOrEmpty(SessionCookieName))
                {
                    var idStr = Headers.Cookies[SessionCookieName];
                    // A blank cookie gives null. A header-authentication value has its prefix
                    // removed, so both forms yield the bare session id.
                    return !string.IsNullOrWhiteSpace(idStr) ? StripHeaderPrefix(idStr) : null;
                }
                return null;
            }
        }

        public bool IsHeaderAuthentication
        {
            get
            {
                if (Headers != null && !string.IsNullOrEmpty(SessionCookieName))
                {
                    var idStr = Headers.Cookies[SessionCookieName];
                    // True only when the cookie value begins with the header prefix, compared
                    // case-insensitively.
                    return !string.IsNullOrWhiteSpace(idStr) && idStr.StartsWith(HEADER_PREFIX, StringComparison.InvariantCultureIgnoreCase);
                }
                return false;
            }
        }

        public int NumberOfSessionCookies
        {
            get
            {
                if (Headers != null && !string.IsNullOrEmpty(SessionCookieName))
                {
                    return Headers.Cookies.CountNumberOfCookies(SessionCookieName);
                }
                return 0;
            }
        }

        public bool ForceAuthentication
        {
            // Only the value "yes", in any letter case, enables it.
            get { return QueryString["forceAuthentication"] != null && QueryString["forceAuthentication"].ToLowerInvariant().Equals("yes"); }
        }

        public bool DisableAnonymousAccess
        {
            get { return QueryString["disableAnonymousAccess"] != null && QueryString["disableAnonymousAccess"].ToLowerInvariant().Equals("yes"); }
        }

        public IHttpRequestHeaders Headers { get; }

        /// <summary>
        /// Parsed lazily on first access and blocks on the body read.
        /// </summary>
        public NameValueCollection Form => GetFormFields();

        public string Host
        {
            get
            {
                // Falls back from the forwarded host to the Host header, then to an empty string.
                return Headers.Forwarded?.Host ?? Headers["Host"] ?? string.Empty;
            }
        }

        public string ProxyPrefix { get; }

        public bool HasProxyPrefix => !string.IsNullOrEmpty(ProxyPrefix);

        public ProxySubpath ProxySubpath { get; }

        public NameValueCollection QueryString { get; }

        public ProxyRequestType Type { get; }

        public bool IsWebSocket => Type == ProxyRequestType.WebSocket;

        /// <summary>
        /// Derived from the subpath together with the request type.
        /// </summary>
        public ProxyRouteType RouteType => ProxySubpath.RouteType(Type);

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", Justification = "Path, as taken directly from HTTP request may contain both query and fragment portions")]
        public Uri Uri { get { return CreateUri(Headers.Path); } }

        /// <summary>
        /// With prependPrefix, the path is placed under "/prefix/". Pass false for listeners that
        /// do not use the prefix.
        /// </summary>
        public Uri CreateUri(string path = null, bool prependPrefix = true) =>
            CreateUriBuilder(null, path, prependPrefix).Uri;

        // passing string as the first parameter - to avoid ambiguity for all the ctors that take Uri

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", Justification = "A Uri string is all we have at hand")]
        public UriBuilder CreateUriBuilder(string uri = null, string path = null, bool prependPrefix = true)
        {
            // With no base URI, scheme, host and port come from the effective Protocol and Host.
            var uriBuilder = uri == null ? new UriBuilder
                                           {
                                               Scheme = Protocol,
                                               Host = Host.StripPort(),
                                               Port = Host.ExtractPort()
                                           } :
                                           new UriBuilder(uri);

            // Example: prefix "p" and path "/hub/?x=1" give "/p//hub/?x=1", which becomes path
            // "/p/hub/" with query "x=1" after the slashes are collapsed and the query is split
            // off.
            uriBuilder.Path = RemoveRedundantSlashes((prependPrefix && HasProxyPrefix ? "/" + ProxyPrefix + "/" : string.Empty)
                + path).StripQuery();
            uriBuilder.Query = path.ExtractQuery();
            return uriBuilder;
        }

        // Unique identification string of the client by proxy request type
        // Used for creating a quasi-stable auth request id used to select an auth result.

        private string _uriId;

        public string UriId
        {
            get
            {
                // Never returns null, so it can always be added as the targetId parameter.
                return _uriId ?? string.Empty;
            }
            set
            {
                _uriId = value;
            }
        }


        public string Origin => !string.IsNullOrEmpty(RawOrigin) ? RawOrigin : $"{Protocol}://{Host}";

        public string RawOrigin => Headers["Origin"];

        public string UserAgent => Headers["User-Agent"] ?? string.Empty;
        
        public bool SecureRequest { get; }

        public string Protocol
            => Headers.Forwarded?.Proto ?? ("http" + (SecureRequest ? "s" : string.Empty));

        private ForwardedHeader CreateForwardedHeader()
        {
            var forwardedHeader = new ForwardedHeader();
            var host = Headers["X-Forwarded-Host"];
            if (!string.IsNullOrWhiteSpace(host))
            {
                forwardedHeader.Host = host;
            }
            var proto = Headers["X-Forwarded-Proto"];
            if (!string.IsNullOrWhiteSpace(proto))
            {
                forwardedHeader.Proto = proto;
            }

            return forwardedHeader;
        }

        /// <summary>
        /// Returns an empty collection for non-POST requests, or when Content-Length is missing,
        /// unparsable or over the limit. These early exits do not cache.
        /// </summary>
        private NameValueCollection GetFormFields()
        {
            if (_formFields == null)
            {
                try
                {
                    if (Headers.Verb != "POST")
                    {
                        return new NameValueCollection();
                    }
                    var contentLengthHeader = Headers["Content-Length"];
                    if (string.IsNullOrEmpty(contentLengthHeader) || !int.TryParse(contentLengthHeader, out var contentLength) || contentLength > MAX_FORM_CONTENT_LENGTH)
                    {
                        return new NameValueCollection();
                    }

                    // ReadAll completes through callbacks, so the calling thread waits until
                    // either the success or the error callback signals.
                    var resetEvent = new ManualResetEventSlim();
                    var buffer = new byte[contentLength];
                    _clientStream.ReadAll(buffer, 0, contentLength, resetEvent.Set, exception =>
                    {
                        // On a read error the buffer is dropped. Decoding then throws into the
                        // catch, leaving the empty collection created below as the cached result.
                        buffer = null;
                        resetEvent.Set();
                    });

                    resetEvent.Wait();

                    const char toSplit = '&';
                    // Assigned before parsing, so an exception partway through leaves the fields
                    // read so far cached.
                    _formFields = new NameValueCollection();
                    var formString = Encoding.UTF8.GetString(buffer);
                    var parsedFormFields = formString.Split(new[] {toSplit}, StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split('='));
                    foreach (var keyValue in parsedFormFields)
                    {
                        // Only values are URL-decoded. A later duplicate key overwrites an earlier
                        // one through Set.
                        _formFields.Set(keyValue[0], HttpUtility.UrlDecode(keyValue[1]) ?? string.Empty);
                    }
                }
                catch
                {
                    //ignoring all exceptions
                }
            }
            return _formFields;
        }

        /// <summary>
        /// Upper bound in bytes for a form body read into memory.
        /// </summary>
        private const int MAX_FORM_CONTENT_LENGTH = 100000;

        private static string StripHeaderPrefix(string cookieId)
        {
            // Removes the prefix only when it is present, compared case-insensitively.
            return (!cookieId.StartsWith(HEADER_PREFIX, StringComparison.InvariantCultureIgnoreCase)) ? 
                cookieId : 
                cookieId.Substring(HEADER_PREFIX.Length);
        }

        private const string HEADER_PREFIX = "{23DA935C-D834-43BA-AA16-9F1ADCB88879}:";

        /// <summary>
        /// Collapses doubled slashes left by joining a prefix and a path.
        /// </summary>
        private static string RemoveRedundantSlashes(string path) => path.Replace("//", "/");

        /// <summary>
        /// The inverse of StripHeaderPrefix. A cookie holding this value is reported by
        /// IsHeaderAuthentication, and CookieSessionId returns the original id.
        /// </summary>
        public static string CreateHeaderSessionId(string sessionId)
        {
            return HEADER_PREFIX + sessionId;
        }
    }
}
