// Stand-in for the maker's shared framework: the REST engine. Routes come from [RESTMethod] attributes on
// interfaces (inherited ones too); the implementation is resolved from the container per request; served by
// HttpListener over HTTP or HTTPS (under Mono the certificate bound to the port by ICertSetup is used).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Garvovex.Sense.Common.Exceptions;
using Garvovex.Sense.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Garvovex.Sense.Common.Communication.REST.Server
{
    public enum HTTPMethod
    {
        GET,
        POST,
        PUT,
        DELETE,
        HEAD,
        OPTIONS,
        PATCH
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RESTMethodAttribute : Attribute
    {
        public HTTPMethod Method { get; set; }
        public string URITemplate { get; set; }
        public string BodyParameter { get; set; }
        public bool Public { get; set; }
        public string ID { get; set; }
    }

    /// <summary>The request being served; registered in the lifetime scope of each request.</summary>
    public partial interface ICallContext
    {
        HttpListenerRequest HttpRequest { get; }
    }

    public partial class CallContext : ICallContext
    {
        public CallContext() { }

        public CallContext(HttpListenerRequest request)
        {
            HttpRequest = request;
        }

        public HttpListenerRequest HttpRequest { get; }
    }

    public class RecordCommunicationParameters
    {
        public bool Enabled { get; set; }
        public string FilePath { get; set; }
        public string FileNameTemplate { get; set; } = "communication_{0:yyyyMMdd}.txt";
    }

    /// <summary>Process-wide switches of all REST engines: recording of the traffic to a file, and logging of each call.</summary>
    public interface IRESTEngineGlobalParameters
    {
        RecordCommunicationParameters RecordCommunication { get; }
        bool EnableApiLogContext { get; set; }
    }

    public class RESTEngineGlobalParameters : IRESTEngineGlobalParameters
    {
        public RecordCommunicationParameters RecordCommunication { get; } = new RecordCommunicationParameters();
        public bool EnableApiLogContext { get; set; }
    }

    public interface IRESTEngineFactory
    {
        IRESTEngine Create(string basePath, int port, string name, bool secure, string temporaryPath = null);
    }

    public interface IRESTEngine
    {
        IRESTEngineConfiguration Configuration { get; }
        bool Running { get; }
        void Activate(int threadingFactorPerCore);
        void Deactivate();
    }

    public partial interface IRESTEngineConfiguration
    {
        IRouteTable Routes { get; }
    }

    public interface IRouteTable
    {
        void Map<T>(string path);
    }

    public class RESTEngineFactory : IRESTEngineFactory
    {
        private readonly ILifetimeScope _scope;
        private readonly IRESTEngineGlobalParameters _globalParameters;
        private readonly IQSLogManager _logManager;

        public RESTEngineFactory(ILifetimeScope scope, IRESTEngineGlobalParameters globalParameters, IQSLogManager logManager)
        {
            _scope = scope;
            _globalParameters = globalParameters;
            _logManager = logManager;
        }

        public IRESTEngine Create(string basePath, int port, string name, bool secure, string temporaryPath = null)
        {
            return new RESTEngine(_scope, _globalParameters, _logManager.GetLogger(Facility.Webservices, name), basePath, port, secure);
        }
    }

    internal class Route
    {
        public HTTPMethod Method;
        public Regex Path;
        public Dictionary<string, string> Query; // query key -> variable name
        public string BodyParameter;
        public Type Interface;
        public MethodInfo Target;
        public int Literals;
    }

    internal partial class RESTEngine : IRESTEngine, IRESTEngineConfiguration, IRouteTable
    {
        private readonly ILifetimeScope _scope;
        private readonly IRESTEngineGlobalParameters _globals;
        private readonly IQSLog _log;
        private readonly string _basePath;
        private readonly int _port;
        private readonly bool _secure;
        private readonly List<Route> _routes = new List<Route>();
        private readonly object _recordLock = new object();
        private HttpListener _listener;

        public RESTEngine(ILifetimeScope scope, IRESTEngineGlobalParameters globals, IQSLog log, string basePath, int port, bool secure)
        {
            _scope = scope;
            _globals = globals;
            _log = log;
            _basePath = "/" + basePath.Trim('/');
            _port = port;
            _secure = secure;
        }

        public IRESTEngineConfiguration Configuration => this;
        public IRouteTable Routes => this;
        public bool Running => _listener?.IsListening ?? false;

        /// <summary>Maps the [RESTMethod] methods of T and of the interfaces it extends under path; a path that
        /// repeats the engine's base path (e.g. "/monitor" on "/monitor") is taken as the base itself.</summary>
        public void Map<T>(string path)
        {
            var root = "/" + path.Trim('/');
            var prefix = root == "/" || string.Equals(root, _basePath, StringComparison.OrdinalIgnoreCase) ? _basePath : _basePath + root;
            foreach (var type in new[] { typeof(T) }.Concat(typeof(T).GetInterfaces()))
            {
                foreach (var method in type.GetMethods())
                {
                    var attribute = method.GetCustomAttribute<RESTMethodAttribute>();
                    if (attribute == null) continue;
                    var parts = (attribute.URITemplate ?? "").Split(new[] { '?' }, 2);
                    var literals = 0;
                    var pattern = Regex.Replace(prefix + "/" + parts[0].Trim('/'), @"\{(\w+)\}|[^{]+", m =>
                    {
                        if (m.Groups[1].Success) return "(?<" + m.Groups[1].Value + ">[^/]+)";
                        literals += m.Value.Length;
                        return Regex.Escape(m.Value);
                    }).TrimEnd('/');
                    var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (parts.Length > 1)
                    {
                        foreach (var pair in parts[1].Split('&').Select(p => p.Split('=')))
                        {
                            query[pair[0]] = pair.Length > 1 ? pair[1].Trim('{', '}') : pair[0];
                        }
                    }
                    lock (_routes)
                    {
                        _routes.Add(new Route
                        {
                            Method = attribute.Method,
                            Path = new Regex("^" + pattern + "/?$", RegexOptions.IgnoreCase),
                            Query = query,
                            BodyParameter = attribute.BodyParameter,
                            Interface = typeof(T),
                            Target = method,
                            Literals = literals
                        });
                    }
                }
            }
        }

        public void Activate(int threadingFactorPerCore)
        {
            if (Running) return;
            _listener = new HttpListener();
            _listener.Prefixes.Add(string.Format(CultureInfo.InvariantCulture, "{0}://+:{1}{2}/", _secure ? "https" : "http", _port, _basePath));
            _listener.Start();
            var listener = _listener;
            var workers = Math.Max(1, threadingFactorPerCore * Environment.ProcessorCount);
            for (var i = 0; i < workers; i++)
            {
                Task.Run(() => Listen(listener));
            }
        }

        public void Deactivate()
        {
            var listener = _listener;
            _listener = null;
            try { listener?.Close(); } catch (ObjectDisposedException) { }
        }

        private async Task Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    await Serve(context).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _log.Warn("Failed to answer " + context.Request.Url, e);
                }
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            var request = context.Request;
            string body = null;
            if (request.HasEntityBody)
            {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8, false, 4096, true)) body = reader.ReadToEnd();
            }
            var status = HttpStatusCode.OK;
            string answer = null;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            Route route;
            Match match = null;
            lock (_routes)
            {
                var found = _routes.Where(r => r.Method.ToString() == request.HttpMethod)
                    .Select(r => new { Route = r, Match = r.Path.Match(path) })
                    .Where(x => x.Match.Success)
                    .OrderByDescending(x => x.Route.Literals)
                    .FirstOrDefault();
                route = found?.Route;
                match = found?.Match;
            }
            if (route == null)
            {
                status = _routes.Any(r => r.Path.IsMatch(path)) ? HttpStatusCode.MethodNotAllowed : HttpStatusCode.NotFound;
            }
            else
            {
                try
                {
                    var result = await Invoke(route, match, request, body).ConfigureAwait(false);
                    if (route.Target.ReturnType == typeof(void) || route.Target.ReturnType == typeof(Task))
                    {
                        status = HttpStatusCode.NoContent;
                    }
                    else
                    {
                        answer = result is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(result);
                    }
                }
                catch (Exception e)
                {
                    var inner = Unwrap(e);
                    if (inner is BackendException backend)
                    {
                        status = backend.StatusCode;
                        answer = backend.Message;
                    }
                    else if (inner is JsonException || inner is FormatException || inner is ArgumentException)
                    {
                        status = HttpStatusCode.BadRequest;
                        answer = inner.Message;
                    }
                    else
                    {
                        status = HttpStatusCode.InternalServerError;
                        answer = inner.Message;
                        _log.Error("Failure in " + request.HttpMethod + " " + request.Url.AbsolutePath, inner);
                    }
                }
            }
            var response = context.Response;
            response.StatusCode = (int)status;
            if (answer != null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer);
                response.ContentType = route != null && status < HttpStatusCode.BadRequest ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
            if (_globals.EnableApiLogContext)
            {
                _log.Info(string.Format(CultureInfo.InvariantCulture, "API call {0} {1} from {2}: {3}", request.HttpMethod, request.Url.PathAndQuery, request.RemoteEndPoint, (int)status));
            }
            Record(request, body, status, answer);
        }

        private void Record(HttpListenerRequest request, string body, HttpStatusCode status, string answer)
        {
            var record = _globals.RecordCommunication;
            if (!record.Enabled || string.IsNullOrEmpty(record.FilePath)) return;
            var file = Path.Combine(record.FilePath, string.Format(CultureInfo.InvariantCulture, record.FileNameTemplate ?? "communication.txt", DateTime.UtcNow));
            var text = string.Format(CultureInfo.InvariantCulture, "{0:o}\t{1} {2}\t{3}\t{4}\t{5}{6}", DateTime.UtcNow, request.HttpMethod,
                request.Url, body, (int)status, answer, Environment.NewLine);
            lock (_recordLock)
            {
                Directory.CreateDirectory(record.FilePath);
                File.AppendAllText(file, text);
            }
        }

        private static Exception Unwrap(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null) e = e.InnerException;
            return e;
        }

        private async Task<object> Invoke(Route route, Match match, HttpListenerRequest request, string body)
        {
            using (var scope = _scope.BeginLifetimeScope(b => b.RegisterInstance<ICallContext>(new CallContext(request))))
            {
                var target = scope.Resolve(route.Interface);
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in route.Path.GetGroupNames().Where(n => !int.TryParse(n, out _)))
                {
                    values[name] = Uri.UnescapeDataString(match.Groups[name].Value);
                }
                foreach (var key in request.QueryString.AllKeys.Where(k => k != null))
                {
                    values[route.Query.TryGetValue(key, out var variable) ? variable : key] = request.QueryString[key];
                }
                var arguments = route.Target.GetParameters().Select(p =>
                {
                    if (string.Equals(p.Name, route.BodyParameter, StringComparison.OrdinalIgnoreCase))
                    {
                        return string.IsNullOrEmpty(body) ? null : JsonConvert.DeserializeObject(body, p.ParameterType);
                    }
                    if (values.TryGetValue(p.Name, out var value) && value != null) return Convert(value, p.ParameterType);
                    if (p.HasDefaultValue) return p.DefaultValue;
                    return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
                }).ToArray();
                var result = route.Target.Invoke(target, arguments);
                if (result is Task task)
                {
                    await task.ConfigureAwait(false);
                    var resultProperty = task.GetType().GetProperty("Result");
                    return route.Target.ReturnType.IsGenericType ? resultProperty?.GetValue(task) : null;
                }
                return result;
            }
        }

        private static object Convert(string value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string)) return value;
            if (target == typeof(Guid)) return Guid.Parse(value);
            if (target.IsEnum) return Enum.Parse(target, value, true);
            if (target == typeof(DateTime)) return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            if (typeof(IConvertible).IsAssignableFrom(target)) return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            return JsonConvert.DeserializeObject(value, target);
        }
    }
}

namespace Garvovex.Sense.Common.Communication.Server
{
    /// <summary>Reads the X-Forwarded-* headers a reverse proxy sets.</summary>
    public static class HttpRequestForwardingExtensions
    {
        public static bool TryGetForwardedHost(this HttpListenerRequest request, out string host)
        {
            host = First(request?.Headers["X-Forwarded-Host"])?.Split(':')[0];
            return !string.IsNullOrEmpty(host);
        }

        public static bool TryGetForwardedPort(this HttpListenerRequest request, out int port)
        {
            port = 0;
            var value = First(request?.Headers["X-Forwarded-Port"]);
            if (value == null)
            {
                var host = First(request?.Headers["X-Forwarded-Host"]);
                var colon = host?.LastIndexOf(':') ?? -1;
                value = colon >= 0 ? host.Substring(colon + 1) : null;
            }
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
        }

        public static bool TryGetForwardedProtocol(this HttpListenerRequest request, out string protocol)
        {
            protocol = First(request?.Headers["X-Forwarded-Proto"]);
            return !string.IsNullOrEmpty(protocol);
        }

        private static string First(string header) => header?.Split(',')[0].Trim();
    }
}

namespace Garvovex.Sense.Common.Exceptions
{
    /// <summary>An error a REST method reports to its caller as an HTTP status.</summary>
    public partial class BackendException : Exception
    {
        public BackendException(HttpStatusCode statusCode, string message = null) : base(message ?? statusCode.ToString())
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }

        public static BackendException Status(HttpStatusCode statusCode) => new BackendException(statusCode);
        public static BackendException NotFound() => new BackendException(HttpStatusCode.NotFound);
        public static BackendException NotFound(Expression<Func<string>> message) => new BackendException(HttpStatusCode.NotFound, message.Compile()());
        public static BackendException BadRequest(Expression<Func<string>> message) => new BackendException(HttpStatusCode.BadRequest, message.Compile()());
        public static BackendException InternalServerError() => new BackendException(HttpStatusCode.InternalServerError);
    }
}
