// Stand-in for the maker's shared framework: the REST client calls in the form the proxy makes them (a client for
// a base URI; asynchronous calls with onComplete/onError and extra headers). Each call carries a fresh cross-site
// request forgery key, as query parameter xrfkey and header X-Garvovex-XrfKey, which modules' REST hosts compare.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using Garvovex.Sense.Communication.Communication;

namespace Garvovex.Sense.Common.Communication.REST.Client
{
    public static class ProxyRestClientExtensions
    {
        /// <summary>A client of the proxy service (its service account is the default user; callers add their own header).</summary>
        public static IBaseRESTClient Create(this IBaseRESTClientFactory factory, Uri baseUri) =>
            factory.Create(baseUri, GarvovexSenseService.Proxy);

        /// <summary>A server that cannot be reached, or an error status, is an error (the WebException), not an answer.</summary>
        public static void GetAsync(this IBaseRESTClient client, string uriSuffix, Action<IRestResponse> onComplete, Action<Exception> onError,
            IDictionary<string, string> headers = null)
        {
            uriSuffix = WithXrfKey(uriSuffix, ref headers);
            if (client is BaseRESTClient baseClient) baseClient.GetAsyncOrFail(uriSuffix, onComplete, onError, headers);
            else client.GetAsync(uriSuffix, onComplete, onError, headers, null);
        }

        public static void PostAsync(this IBaseRESTClient client, string uriSuffix, object content, Action<string> onComplete, Action<Exception> onError,
            IDictionary<string, string> headers = null) =>
            client.PostAsync<object>(WithXrfKey(uriSuffix, ref headers), content, onComplete, onError, RESTCallFlags.None, headers);

        public static void PutAsync(this IBaseRESTClient client, string uriSuffix, object content, Action onComplete, Action<Exception> onError,
            IDictionary<string, string> headers = null) =>
            client.PutAsync<object>(WithXrfKey(uriSuffix, ref headers), content, onComplete, onError, RESTCallFlags.None, headers);

        public static void DeleteAsync(this IBaseRESTClient client, string uriSuffix, object content, Action onComplete, Action<Exception> onError,
            IDictionary<string, string> headers = null) =>
            client.DeleteAsync<object>(WithXrfKey(uriSuffix, ref headers), content, onComplete, onError, RESTCallFlags.None, headers);

        private static string WithXrfKey(string uriSuffix, ref IDictionary<string, string> headers)
        {
            var key = Guid.NewGuid().ToString("N").Substring(0, 16);
            headers = (headers ?? new Dictionary<string, string>()).Where(h => h.Key != "X-Garvovex-XrfKey").ToDictionary(h => h.Key, h => h.Value);
            headers["X-Garvovex-XrfKey"] = key;
            return uriSuffix + (uriSuffix.Contains("?") ? "&" : "?") + "xrfkey=" + key;
        }
    }
}

namespace Garvovex.Sense.Common.Exceptions
{
    public partial class BackendException
    {
        public static BackendException InternalServerError(Expression<Func<string>> message) => new BackendException(HttpStatusCode.InternalServerError, message.Compile()());
    }
}
