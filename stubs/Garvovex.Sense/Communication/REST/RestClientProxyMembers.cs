// Stand-in for the maker's shared framework: the REST client calls in the form the proxy makes them (a client for
// a base URI; asynchronous calls with onComplete/onError and extra headers).
using System;
using System.Collections.Generic;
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

        /// <summary>A server that cannot be reached is an error (a WebException), not an empty answer.</summary>
        public static void GetAsync(this IBaseRESTClient client, string uriSuffix, Action<IRestResponse> onComplete, Action<Exception> onError,
            IDictionary<string, string> headers = null) =>
            client.GetAsync(uriSuffix, response =>
            {
                if (response.GotResponse) onComplete(response);
                else onError(new WebException("No response from " + uriSuffix, WebExceptionStatus.ConnectFailure));
            }, onError, headers, null);

        public static void PostAsync(this IBaseRESTClient client, string uriSuffix, object content, Action<string> onComplete, Action<Exception> onError,
            IDictionary<string, string> headers = null) =>
            client.PostAsync<object>(uriSuffix, content, onComplete, onError, RESTCallFlags.None, headers);

        public static void PutAsync(this IBaseRESTClient client, string uriSuffix, object content, Action onComplete, Action<Exception> onError,
            IDictionary<string, string> headers = null) =>
            client.PutAsync<object>(uriSuffix, content, onComplete, onError, RESTCallFlags.None, headers);

        public static void DeleteAsync(this IBaseRESTClient client, string uriSuffix, object content, Action onComplete, Action<Exception> onError,
            IDictionary<string, string> headers = null) =>
            client.DeleteAsync<object>(uriSuffix, content, onComplete, onError, RESTCallFlags.None, headers);
    }
}

namespace Garvovex.Sense.Common.Exceptions
{
    public partial class BackendException
    {
        public static BackendException InternalServerError(Expression<Func<string>> message) => new BackendException(HttpStatusCode.InternalServerError, message.Compile()());
    }
}
