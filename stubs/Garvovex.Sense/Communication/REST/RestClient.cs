// Stand-in for the maker's shared framework: the REST client of a service, over HttpWebRequest, bodies as JSON
// (Newtonsoft, which honours the models' DataContract/DataMember names). Servers on this machine with a self-made
// certificate (the repository stand-in, the scheduler's own nodes) are accepted.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Communication.Communication;
using Newtonsoft.Json;

namespace Garvovex.Sense.Common.Communication.REST.Client
{
    [Flags]
    public enum RESTCallFlags
    {
        None = 0
    }

    public interface IRestResponse
    {
        bool GotResponse { get; }
        HttpStatusCode StatusCode { get; }
        Stream ResponseStream { get; }
        string Content { get; }
    }

    public class RestResponse : IRestResponse
    {
        private readonly byte[] _body;

        public RestResponse(bool gotResponse, HttpStatusCode statusCode, byte[] body)
        {
            GotResponse = gotResponse;
            StatusCode = statusCode;
            _body = body ?? new byte[0];
        }

        public bool GotResponse { get; }
        public HttpStatusCode StatusCode { get; }
        public Stream ResponseStream => new MemoryStream(_body);
        public string Content => Encoding.UTF8.GetString(_body);
    }

    public interface IBaseRESTClientFactory
    {
        IBaseRESTClient Create(Uri baseUri, GarvovexSenseService service, X509Certificate2 clientCertificate = null);
    }

    public class BaseRESTClientFactory : IBaseRESTClientFactory
    {
        public IBaseRESTClient Create(Uri baseUri, GarvovexSenseService service, X509Certificate2 clientCertificate = null)
        {
            return new BaseRESTClient(baseUri, service, clientCertificate);
        }
    }

    public interface IBaseRESTClient
    {
        string Post(string uriSuffix, object content, ICallContext callContext = null);
        string Post(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null);
        IRestResponse Post(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true);
        IRestResponse Post(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true);
        IRestResponse Get(string uriSuffix, string filter = null, ICallContext callContext = null);
        IRestResponse Get(string uriSuffix, string filter, IDictionary<string, string> additionalHeaders, ICallContext callContext = null);
        IRestResponse Get(string uriSuffix, IDictionary<string, string> parameters, ICallContext callContext = null);
        IRestResponse Get(string uriSuffix, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters);
        IRestResponse Get(string uriSuffix, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext);
        string Put(string uriSuffix, object content, ICallContext callContext = null);
        string Put(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null);
        IRestResponse Put(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true);
        IRestResponse Put(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true);
        void Delete(string uriSuffix, object content, ICallContext callContext = null);
        void Delete(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null);
        IRestResponse Delete(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true);
        IRestResponse Delete(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true);
        string Head(string uriSuffix, object content, ICallContext callContext = null);
        string Head(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null);
        IRestResponse Head(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true);
        IRestResponse Head(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true);
        string Options(string uriSuffix, object content, ICallContext callContext = null);
        string Options(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null);
        IRestResponse Options(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true);
        IRestResponse Options(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true);
        void PostAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        void PostAsync<T>(Uri uri, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        void PutAsync<T>(string uriSuffix, T content, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        void PutAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        void PatchAsync<T>(string uriSuffix, T content, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        void PatchAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        void GetAsync(string uriSuffix, Action<IRestResponse> successCallback, Action<Exception> errorCallback, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        void GetAsync(string uriSuffix, string filter, Action<IRestResponse> successCallback, Action<Exception> errorCallback, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        void DeleteAsync(string uriSuffix, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        void DeleteAsync(string uriSuffix, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        void DeleteAsync<T>(string uriSuffix, T content, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        void DeleteAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null);
        object Deserialize(string s, Type t);
        object Deserialize(string s, Type t, string contentType);
        void SetGarvovexUserHeader(string userDirectory, string userId);
        IDictionary<string, string> StaticHeaders { get; }
    }

    public class BaseRESTClient : IBaseRESTClient
    {
        public const string UserHeader = "X-Garvovex-User";
        private readonly Uri _baseUri;
        private readonly X509Certificate2 _clientCertificate;

        public BaseRESTClient(Uri baseUri, GarvovexSenseService service, X509Certificate2 clientCertificate = null)
        {
            _baseUri = baseUri;
            _clientCertificate = clientCertificate;
            StaticHeaders = new ConcurrentDictionary<string, string>();
            SetGarvovexUserHeader("INTERNAL", CommunicationConstants.GetServiceAccountUserId(service));
        }

        public IDictionary<string, string> StaticHeaders { get; }

        public void SetGarvovexUserHeader(string userDirectory, string userId)
        {
            StaticHeaders[UserHeader] = "UserDirectory=" + userDirectory + "; UserId=" + userId;
        }

        public object Deserialize(string s, Type t) => JsonConvert.DeserializeObject(s, t);
        public object Deserialize(string s, Type t, string contentType) => Deserialize(s, t);

        /// <summary>Sends one request; answers with status and body, or GotResponse false when no answer came.
        /// With throwOnError a status of 400 or more throws the WebException.</summary>
        private IRestResponse Send(string method, Uri uri, object content, bool serialize, IDictionary<string, string> headers, bool throwOnError)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Accept = "application/json";
            request.ServerCertificateValidationCallback = ValidateServerCertificate;
            if (_clientCertificate != null) request.ClientCertificates.Add(_clientCertificate);
            foreach (var header in StaticHeaders.Concat(headers ?? new Dictionary<string, string>())) request.Headers[header.Key] = header.Value;
            if (content != null && method != "GET" && method != "HEAD")
            {
                var text = serialize ? JsonConvert.SerializeObject(content) : content.ToString();
                var bytes = Encoding.UTF8.GetBytes(text);
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse()) return Read(response);
            }
            catch (WebException e) when (e.Response is HttpWebResponse response && !throwOnError)
            {
                using (response) return Read(response);
            }
            catch (WebException) when (!throwOnError)
            {
                return new RestResponse(false, 0, null);
            }
        }

        private static IRestResponse Read(HttpWebResponse response)
        {
            using (var stream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                stream?.CopyTo(buffer);
                return new RestResponse(true, response.StatusCode, buffer.ToArray());
            }
        }

        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None) return true;
            var host = (sender as HttpWebRequest)?.RequestUri.Host ?? (sender as WebRequest)?.RequestUri.Host;
            return host == "localhost" || host == "127.0.0.1" || host == Dns.GetHostName() || host == Environment.MachineName;
        }

        private Uri Build(string uriSuffix, string filter = null, IDictionary<string, string> parameters = null)
        {
            var builder = new StringBuilder(_baseUri.ToString().TrimEnd('/')).Append('/').Append((uriSuffix ?? "").TrimStart('/'));
            var query = new List<string>();
            if (filter != null) query.Add("filter=" + Uri.EscapeDataString(filter));
            if (parameters != null) query.AddRange(parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
            if (query.Count > 0) builder.Append(uriSuffix != null && uriSuffix.Contains("?") ? "&" : "?").Append(string.Join("&", query));
            return new Uri(builder.ToString());
        }

        private string Text(string method, string uriSuffix, object content, IDictionary<string, string> headers) =>
            Send(method, Build(uriSuffix), content, true, headers, true).Content;

        public string Post(string uriSuffix, object content, ICallContext callContext = null) => Text("POST", uriSuffix, content, null);
        public string Post(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null) => Text("POST", uriSuffix, content, additionalHeaders);
        public IRestResponse Post(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true) => Send("POST", Build(uriSuffix, null, parameters), content, serialize, additionalHeaders, false);
        public IRestResponse Post(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true) => Post(uriSuffix, content, additionalHeaders, parameters, serialize);
        public IRestResponse Get(string uriSuffix, string filter = null, ICallContext callContext = null) => Send("GET", Build(uriSuffix, filter), null, true, null, false);
        public IRestResponse Get(string uriSuffix, string filter, IDictionary<string, string> additionalHeaders, ICallContext callContext = null) => Send("GET", Build(uriSuffix, filter), null, true, additionalHeaders, false);
        public IRestResponse Get(string uriSuffix, IDictionary<string, string> parameters, ICallContext callContext = null) => Send("GET", Build(uriSuffix, null, parameters), null, true, null, false);
        public IRestResponse Get(string uriSuffix, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters) => Send("GET", Build(uriSuffix, null, parameters), null, true, additionalHeaders, false);
        public IRestResponse Get(string uriSuffix, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext) => Get(uriSuffix, additionalHeaders, parameters);
        public string Put(string uriSuffix, object content, ICallContext callContext = null) => Text("PUT", uriSuffix, content, null);
        public string Put(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null) => Text("PUT", uriSuffix, content, additionalHeaders);
        public IRestResponse Put(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true) => Send("PUT", Build(uriSuffix, null, parameters), content, serialize, additionalHeaders, false);
        public IRestResponse Put(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true) => Put(uriSuffix, content, additionalHeaders, parameters, serialize);
        public void Delete(string uriSuffix, object content, ICallContext callContext = null) => Text("DELETE", uriSuffix, content, null);
        public void Delete(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null) => Text("DELETE", uriSuffix, content, additionalHeaders);
        public IRestResponse Delete(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true) => Send("DELETE", Build(uriSuffix, null, parameters), content, serialize, additionalHeaders, false);
        public IRestResponse Delete(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true) => Delete(uriSuffix, content, additionalHeaders, parameters, serialize);
        public string Head(string uriSuffix, object content, ICallContext callContext = null) => Text("HEAD", uriSuffix, content, null);
        public string Head(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null) => Text("HEAD", uriSuffix, content, additionalHeaders);
        public IRestResponse Head(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true) => Send("HEAD", Build(uriSuffix, null, parameters), content, serialize, additionalHeaders, false);
        public IRestResponse Head(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true) => Head(uriSuffix, content, additionalHeaders, parameters, serialize);
        public string Options(string uriSuffix, object content, ICallContext callContext = null) => Text("OPTIONS", uriSuffix, content, null);
        public string Options(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, ICallContext callContext = null) => Text("OPTIONS", uriSuffix, content, additionalHeaders);
        public IRestResponse Options(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, bool serialize = true) => Send("OPTIONS", Build(uriSuffix, null, parameters), content, serialize, additionalHeaders, false);
        public IRestResponse Options(string uriSuffix, object content, IDictionary<string, string> additionalHeaders, IDictionary<string, string> parameters, ICallContext callContext, bool serialize = true) => Options(uriSuffix, content, additionalHeaders, parameters, serialize);

        private static void Run(Func<string> call, Action<string> success, Action<Exception> error)
        {
            Task.Run(() =>
            {
                string result;
                try
                {
                    result = call();
                }
                catch (Exception e)
                {
                    error?.Invoke(e);
                    return;
                }
                success?.Invoke(result);
            });
        }

        public void PostAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null) =>
            Run(() => Text("POST", uriSuffix, content, additionalHeaders), successCallback, errorCallback);
        public void PostAsync<T>(Uri uri, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null) =>
            Run(() => Send("POST", uri, content, true, additionalHeaders, true).Content, successCallback, errorCallback);
        public void PutAsync<T>(string uriSuffix, T content, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null) =>
            Run(() => Text("PUT", uriSuffix, content, additionalHeaders), _ => successCallback?.Invoke(), errorCallback);
        public void PutAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null) =>
            Run(() => Text("PUT", uriSuffix, content, additionalHeaders), successCallback, errorCallback);
        public void PatchAsync<T>(string uriSuffix, T content, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null) =>
            Run(() => Text("PATCH", uriSuffix, content, additionalHeaders), _ => successCallback?.Invoke(), errorCallback);
        public void PatchAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null) =>
            Run(() => Text("PATCH", uriSuffix, content, additionalHeaders), successCallback, errorCallback);

        public void GetAsync(string uriSuffix, Action<IRestResponse> successCallback, Action<Exception> errorCallback, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null) =>
            GetAsync(uriSuffix, null, successCallback, errorCallback, additionalHeaders, callContext);

        public void GetAsync(string uriSuffix, string filter, Action<IRestResponse> successCallback, Action<Exception> errorCallback, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null)
        {
            Task.Run(() =>
            {
                IRestResponse response;
                try
                {
                    response = Get(uriSuffix, filter, additionalHeaders, callContext);
                }
                catch (Exception e)
                {
                    errorCallback?.Invoke(e);
                    return;
                }
                successCallback?.Invoke(response);
            });
        }

        /// <summary>The proxy's form of GetAsync: no answer, or a status of 400 or more, comes to errorCallback as the WebException.</summary>
        internal void GetAsyncOrFail(string uriSuffix, Action<IRestResponse> successCallback, Action<Exception> errorCallback, IDictionary<string, string> additionalHeaders)
        {
            Task.Run(() =>
            {
                IRestResponse response;
                try
                {
                    response = Send("GET", Build(uriSuffix), null, true, additionalHeaders, true);
                }
                catch (Exception e)
                {
                    errorCallback?.Invoke(e);
                    return;
                }
                successCallback?.Invoke(response);
            });
        }

        public void DeleteAsync(string uriSuffix, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null) =>
            Run(() => Text("DELETE", uriSuffix, null, additionalHeaders), _ => successCallback?.Invoke(), errorCallback);
        public void DeleteAsync(string uriSuffix, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null) =>
            Run(() => Text("DELETE", uriSuffix, null, additionalHeaders), successCallback, errorCallback);
        public void DeleteAsync<T>(string uriSuffix, T content, Action successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null) =>
            Run(() => Text("DELETE", uriSuffix, content, additionalHeaders), _ => successCallback?.Invoke(), errorCallback);
        public void DeleteAsync<T>(string uriSuffix, T content, Action<string> successCallback, Action<Exception> errorCallback, RESTCallFlags callFlags = RESTCallFlags.None, IDictionary<string, string> additionalHeaders = null, ICallContext callContext = null) =>
            Run(() => Text("DELETE", uriSuffix, content, additionalHeaders), successCallback, errorCallback);
    }
}
