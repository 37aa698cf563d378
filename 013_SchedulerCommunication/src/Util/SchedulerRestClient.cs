/*
 * Wraps a base REST client so that every network call is timed against a health-collector entry
 * chosen by the client type string and a normalized endpoint key. Synchronous calls run inside a
 * using block, so the measurement ends when the call returns or throws. Asynchronous calls start a
 * measurement and hand it to the success and error callbacks through With instead of ending it on
 * return. Key.Create builds each key from the HTTP method, the path with any GUID-shaped text
 * replaced by Guid.Empty's text, and only the names of query parameters. As a result, calls to the
 * same endpoint with different IDs or values share one key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Monitoring.Health;
using System.Text.RegularExpressions;

namespace Scheduler.Communication.Util
{
    /// <summary>
    /// Each overload forwards its arguments unchanged to the matching base-client overload. It only
    /// adds the measurement and the key, so return values and exceptions pass straight through.
    /// </summary>
    public class SchedulerRestClient : ISchedulerRestClient
    {
        /// <summary>
        /// The client that performs the actual HTTP work. Every call on this wrapper ends up here.
        /// </summary>
        private readonly IBaseRESTClient _baseRestClient;
        /// <summary>
        /// Indexed by the type string and an endpoint key to select what each measurement is
        /// recorded against.
        /// </summary>
        private readonly IHealthCollector _healthCollector;
        /// <summary>
        /// First index into the health collector, so the same endpoint called through clients built
        /// with different type strings is measured separately.
        /// </summary>
        private readonly string _type;

        /// <summary>
        /// Nothing is validated here. A null collector only fails later, when the first measured
        /// call indexes it.
        /// </summary>
        public SchedulerRestClient(IBaseRESTClient baseRestClient, IHealthCollector healthCollector, string type)
        {
            _baseRestClient = baseRestClient;
            _healthCollector = healthCollector;
            _type = type;
        }

        /// <summary>
        /// Overloads without a parameter dictionary key on method and path alone, so ("tasks",
        /// body) is measured as "POST /tasks".
        /// </summary>
        public string Post(string uriSuffix, object content, ICallContext callContext = null)
        {
            return Measure(() => _baseRestClient.Post(uriSuffix, content, callContext), Key.Create("post", uriSuffix));
        }

        public string Post(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null)
        {
            return Measure(() => _baseRestClient.Post(uriSuffix, content, additionalHeaders, callContext), Key.Create("post", uriSuffix));
        }

        /// <summary>
        /// Passing parameters adds their names to the key but not their values, so
        /// {"page":"2","size":"10"} turns "tasks" into "POST /tasks?page&amp;size".
        /// </summary>
        public IRestResponse Post(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true)
        {
            return Measure(() => _baseRestClient.Post(uriSuffix, content, additionalHeaders, parameters, serialize), Key.Create("post", uriSuffix, parameters));
        }

        public IRestResponse Post(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true)
        {
            return Measure(() => _baseRestClient.Post(uriSuffix, content, additionalHeaders, parameters, callContext, serialize), Key.Create("post", uriSuffix, parameters));
        }

        public IRestResponse Get(string uriSuffix, string filter = null, ICallContext callContext = null)
        {
            // Only the presence of a filter reaches the key, as a literal "?filter" suffix, so
            // every filter value for "tasks" is measured under "GET /tasks?filter". A null filter
            // leaves the suffix off.
            return Measure(() => _baseRestClient.Get(uriSuffix, filter, callContext), Key.Create("get", uriSuffix + (filter != null ? "?filter" : string.Empty)));
        }

        public IRestResponse Get(string uriSuffix, string filter, IDictionary<string, string> additionalHeaders, ICallContext callContext = null)
        {
            return Measure(() => _baseRestClient.Get(uriSuffix, filter, additionalHeaders, callContext), Key.Create("get", uriSuffix + (filter != null ? "?filter" : string.Empty)));
        }

        /// <summary>
        /// Keyed like the POST overloads with parameters, so the key lists the parameter names in
        /// the dictionary's enumeration order and drops the values.
        /// </summary>
        public IRestResponse Get(string uriSuffix, IDictionary<string, string> parameters, ICallContext callContext = null)
        {
            return Measure(() => _baseRestClient.Get(uriSuffix, parameters, callContext), Key.Create("get", uriSuffix, parameters));
        }

        public IRestResponse Get(string uriSuffix, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters)
        {
            return Measure(() => _baseRestClient.Get(uriSuffix, additionalHeaders, parameters), Key.Create("get", uriSuffix, parameters));
        }

        public IRestResponse Get(string uriSuffix, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext)
        {
            return Measure(() => _baseRestClient.Get(uriSuffix, additionalHeaders, parameters, callContext), Key.Create("get", uriSuffix, parameters));
        }

        public string Put(string uriSuffix, object content, ICallContext callContext = null)
        {
            return Measure(() => _baseRestClient.Put(uriSuffix, content, callContext), Key.Create("put", uriSuffix));
        }

        public string Put(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null)
        {
            return Measure(() => _baseRestClient.Put(uriSuffix, content, additionalHeaders, callContext), Key.Create("put", uriSuffix));
        }

        public IRestResponse Put(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true)
        {
            return Measure(() => _baseRestClient.Put(uriSuffix, content, additionalHeaders, parameters, serialize), Key.Create("put", uriSuffix, parameters));
        }

        public IRestResponse Put(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true)
        {
            return Measure(() => _baseRestClient.Put(uriSuffix, content, additionalHeaders, parameters, callContext, serialize), Key.Create("put", uriSuffix, parameters));
        }

        /// <summary>
        /// The lambda returns nothing, so it binds to the void Measure overload. The timing still
        /// covers the whole call.
        /// </summary>
        public void Delete(string uriSuffix, object content, ICallContext callContext = null)
        {
            Measure(() => _baseRestClient.Delete(uriSuffix, content, callContext), Key.Create("delete", uriSuffix));
        }

        public void Delete(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null)
        {
            Measure(() => _baseRestClient.Delete(uriSuffix, content, additionalHeaders, callContext), Key.Create("delete", uriSuffix));
        }

        /// <summary>
        /// Unlike the void overloads above, this one returns the base client's response and adds
        /// parameter names to the key.
        /// </summary>
        public IRestResponse Delete(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true)
        {
            return Measure(() => _baseRestClient.Delete(uriSuffix, content, additionalHeaders, parameters, serialize), Key.Create("delete", uriSuffix, parameters));
        }

        public IRestResponse Delete(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true)
        {
            return Measure(() => _baseRestClient.Delete(uriSuffix, content, additionalHeaders, parameters, callContext, serialize), Key.Create("delete", uriSuffix, parameters));
        }

        /// <summary>
        /// HEAD and OPTIONS are wrapped and keyed exactly like DELETE, including content and
        /// optional parameters.
        /// </summary>
        public string Head(string uriSuffix, object content, ICallContext callContext = null)
        {
            return Measure(() => _baseRestClient.Head(uriSuffix, content, callContext), Key.Create("head", uriSuffix));
        }

        public string Head(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null)
        {
            return Measure(() => _baseRestClient.Head(uriSuffix, content, additionalHeaders, callContext), Key.Create("head", uriSuffix));
        }

        public IRestResponse Head(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true)
        {
            return Measure(() => _baseRestClient.Head(uriSuffix, content, additionalHeaders, parameters, serialize), Key.Create("head", uriSuffix, parameters));
        }

        public IRestResponse Head(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true)
        {
            return Measure(() => _baseRestClient.Head(uriSuffix, content, additionalHeaders, parameters, callContext, serialize), Key.Create("head", uriSuffix, parameters));
        }

        public string Options(string uriSuffix, object content, ICallContext callContext = null)
        {
            return Measure(() => _baseRestClient.Options(uriSuffix, content, callContext), Key.Create("options", uriSuffix));
        }

        public string Options(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null)
        {
            return Measure(() => _baseRestClient.Options(uriSuffix, content, additionalHeaders, callContext), Key.Create("options", uriSuffix));
        }

        public IRestResponse Options(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true)
        {
            return Measure(() => _baseRestClient.Options(uriSuffix, content, additionalHeaders, parameters, serialize), Key.Create("options", uriSuffix, parameters));
        }

        public IRestResponse Options(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true)
        {
            return Measure(() => _baseRestClient.Options(uriSuffix, content, additionalHeaders, parameters, callContext, serialize), Key.Create("options", uriSuffix, parameters));
        }

        /// <summary>
        /// The measurement is started before the base call is issued. It is passed only into the
        /// wrapped callbacks, so this method returns without ending it.
        /// </summary>
        public void PostAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            MeasureAsync(measurement => _baseRestClient.PostAsync(uriSuffix, content, successCallback.With(measurement), errorCallback.With(measurement), callFlags, additionalHeaders, callContext), Key.Create("post", uriSuffix));
        }

        /// <summary>
        /// The key for an absolute URI is built from the URI itself, because there is no suffix to
        /// reuse.
        /// </summary>
        public void PostAsync<T>(Uri uri, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            // Uri.Query keeps its leading "?", which survives into the first name. For
            // "/api/x?a=1&b=2" the split gives "?a=1" and "b=2", and taking the text before "="
            // yields "/api/x?a&b". Only names reach the key, as with the parameter dictionaries.
            var path = uri.AbsolutePath + (!string.IsNullOrEmpty(uri.Query)
                ? string.Join("&", uri.Query.Split('&').Select(x => x.Split('=')[0]))
                : string.Empty);
            // The full URI goes to the base client, while the key gets the value-free path, which
            // Key.Create still strips of GUIDs and leading slashes.
            MeasureAsync(measurement => _baseRestClient.PostAsync(uri, content, successCallback.With(measurement), errorCallback.With(measurement), callFlags, additionalHeaders, callContext), Key.Create("post", path));
        }

        /// <summary>
        /// This overload and the next differ only in the callback signature: one takes no result,
        /// the other receives the response string. Both produce the same "PUT" key for the same
        /// suffix.
        /// </summary>
        public void PutAsync<T>(string uriSuffix, T content, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            MeasureAsync(measurement => _baseRestClient.PutAsync(uriSuffix, content, successCallback.With(measurement), errorCallback.With(measurement), callFlags, additionalHeaders, callContext), Key.Create("put", uriSuffix));
        }

        public void PutAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            MeasureAsync(measurement => _baseRestClient.PutAsync(uriSuffix, content, successCallback.With(measurement), errorCallback.With(measurement), callFlags, additionalHeaders, callContext), Key.Create("put", uriSuffix));
        }

        /// <summary>
        /// PATCH is only offered asynchronously here and is keyed as "PATCH /suffix".
        /// </summary>
        public void PatchAsync<T>(string uriSuffix, T content, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            MeasureAsync(measurement => _baseRestClient.PatchAsync(uriSuffix, content, successCallback.With(measurement), errorCallback.With(measurement), callFlags, additionalHeaders, callContext), Key.Create("patch", uriSuffix));
        }

        public void PatchAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            MeasureAsync(measurement => _baseRestClient.PatchAsync(uriSuffix, content, successCallback.With(measurement), errorCallback.With(measurement), callFlags, additionalHeaders, callContext), Key.Create("patch", uriSuffix));
        }

        /// <summary>
        /// This overload has no filter, so its key never has the "?filter" suffix. It shares "GET
        /// /suffix" with the parameterless synchronous Get.
        /// </summary>
        public void GetAsync(string uriSuffix, Action<IRestResponse> successCallback, Action<Exception> errorCallback, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            MeasureAsync(measurement => _baseRestClient.GetAsync(uriSuffix, successCallback.With(measurement), errorCallback.With(measurement), additionalHeaders, callContext), Key.Create("get", uriSuffix));
        }

        public void GetAsync(string uriSuffix, string filter, Action<IRestResponse> successCallback, Action<Exception> errorCallback, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            // Uses the same "?filter" marker as the synchronous filtered Get, so both feed the
            // same key.
            MeasureAsync(measurement => _baseRestClient.GetAsync(uriSuffix, filter, successCallback.With(measurement), errorCallback.With(measurement), additionalHeaders, callContext), Key.Create("get", uriSuffix + (filter != null ? "?filter" : string.Empty)));
        }

        /// <summary>
        /// Four DELETE overloads follow, with or without content and with either callback shape.
        /// Content never affects the key.
        /// </summary>
        public void DeleteAsync(string uriSuffix, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            MeasureAsync(measurement => _baseRestClient.DeleteAsync(uriSuffix, successCallback.With(measurement), errorCallback.With(measurement), callFlags, additionalHeaders, callContext), Key.Create("delete", uriSuffix));
        }

        public void DeleteAsync(string uriSuffix, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            MeasureAsync(measurement => _baseRestClient.DeleteAsync(uriSuffix, successCallback.With(measurement), errorCallback.With(measurement), callFlags, additionalHeaders, callContext), Key.Create("delete", uriSuffix));
        }

        public void DeleteAsync<T>(string uriSuffix, T content, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            MeasureAsync(measurement => _baseRestClient.DeleteAsync(uriSuffix, content, successCallback.With(measurement), errorCallback.With(measurement), callFlags, additionalHeaders, callContext), Key.Create("delete", uriSuffix));
        }

        public void DeleteAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            MeasureAsync(measurement => _baseRestClient.DeleteAsync(uriSuffix, content, successCallback.With(measurement), errorCallback.With(measurement), callFlags, additionalHeaders, callContext), Key.Create("delete", uriSuffix));
        }

        /// <summary>
        /// The Deserialize, SetGarvovexUserHeader and StaticHeaders members do no network work and are
        /// not measured.
        /// </summary>
        public object Deserialize(string s, Type t)
        {
            return _baseRestClient.Deserialize(s, t);
        }

        /// <summary>
        /// Passes the content type through so the base client can pick a deserializer. Like the
        /// overload above, it is not measured.
        /// </summary>
        public object Deserialize(string s, Type t, string contentType)
        {
            return _baseRestClient.Deserialize(s, t, contentType);
        }

        public void SetGarvovexUserHeader(string userDirectory, string userId)
        {
            _baseRestClient.SetGarvovexUserHeader(userDirectory, userId);
        }

        /// <summary>
        /// Read from the wrapped client on every access rather than copied into this wrapper.
        /// </summary>
        public IDictionary<string, string> StaticHeaders => _baseRestClient.StaticHeaders;

        /// <summary>
        /// Begin receives the collector entry for this client's type and the key. Disposing the
        /// result at the end of the using block ends the timing even when func throws, and the
        /// exception still propagates.
        /// </summary>
        private T Measure<T>(Func<T> func, string key)
        {
            using (Measurement.Begin(_healthCollector[_type, key]))
            {
                return func();
            }
        }

        /// <summary>
        /// Void counterpart of Measure&lt;T&gt; for base calls that return nothing. Same disposal
        /// rule.
        /// </summary>
        private void Measure(Action action, string key)
        {
            using (Measurement.Begin(_healthCollector[_type, key]))
            {
                action();
            }
        }

        /// <summary>
        /// There is no using block here, so the measurement outlives this method. Only the
        /// callbacks, which get it through With, receive it after the base call returns. If the
        /// base call throws synchronously, the measurement is never handed on.
        /// </summary>
        private void MeasureAsync(Action<Measurement> action, string key)
        {
            action(Measurement.Begin(_healthCollector[_type, key]));
        }

        /// <summary>
        /// Normalizes endpoints into low-cardinality keys so that per-ID URLs do not each create
        /// their own health entry.
        /// </summary>
        private static class Key
        {
            /// <summary>
            /// Computed once so that every replaced GUID maps to the same text.
            /// </summary>
            private static readonly string _guidEmpty = Guid.Empty.ToString();

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object)")]
            public static string Create(string httpMethod, string path, IDictionary<string, string> parameters = null)
            {
                // Any 8-4-4-4-12 hex run is replaced, in either case and wherever it appears.
                // "execution/3F2504E0-4F89-11D3-9A0C-0305E82C3301/failed" becomes "execution/"
                // plus Guid.Empty's text plus "/failed". A null path makes Regex.Replace throw
                // ArgumentNullException.
                path = Regex.Replace(path, @"[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}", _guidEmpty);
                // The leading slash is trimmed and one is added back, so "tasks" and "/tasks" give
                // the same key. For ("post", "/tasks", {a, b}) the result is "POST /tasks?a&b".
                // With no parameters, nothing is appended.
                return httpMethod.ToUpperInvariant() + " /" + path.TrimStart('/') + (parameters != null ? "?" + string.Join("&", parameters.Keys) : string.Empty);
            }
        }
    }
}
