// Stand-in for the maker's shared framework: JSON-RPC 2.0 to the engine over a WebSocket
// (System.Net.WebSockets.ClientWebSocket). Requests carry a process-wide increasing id; replies are matched
// to their requests by id, in any order, so several calls can be pending on one socket.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using WebSocket = System.Net.WebSockets.WebSocket;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Garvovex.Sense.JsonRpc
{
    public class Request
    {
        private static int _lastId;

        public Request(int handle, string method, IEnumerable<string> argumentNames = null, params object[] arguments)
        {
            Id = Interlocked.Increment(ref _lastId);
            Handle = handle;
            Method = method;
            var names = argumentNames?.ToList();
            var values = arguments ?? new object[0];
            Params = names == null
                ? (object)values
                : names.Zip(values, (n, v) => new { n, v }).ToDictionary(x => x.n, x => x.v);
        }

        [JsonProperty("jsonrpc")] public string JsonRpc => "2.0";
        [JsonProperty("id")] public int Id { get; }
        [JsonProperty("handle")] public int Handle { get; }
        [JsonProperty("method")] public string Method { get; }
        [JsonProperty("params")] public object Params { get; }
    }

    public class Response
    {
        public Response(JObject message)
        {
            Message = message;
        }

        public JObject Message { get; }
        public int Id => Message.Value<int>("id");
        public JToken Result => Message["result"];
        public JToken Error => Message["error"];
    }

    public class JsonRpcException : Exception
    {
        public JsonRpcException(JToken error)
            : base(string.Format("Engine error {0}: {1} {2}", error?["code"], error?["message"], error?["parameter"]))
        {
            Code = error?.Value<int?>("code") ?? 0;
        }

        public int Code { get; }
    }

    public interface IRpcConnection
    {
    }

    /// <summary>One WebSocket to the engine at the location, opened at the first request.</summary>
    public abstract class RpcConnection : IRpcConnection, IDisposable
    {
        private readonly ILocation _location;
        private readonly ISession _session;
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Response>> _pending = new ConcurrentDictionary<int, TaskCompletionSource<Response>>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private Task<WebSocket> _socket;

        public static IWebSocketFactory WebSocketFactory { get; set; } = new WebSocketFactory();

        protected RpcConnection(ILocation location, ISession session)
        {
            _location = location;
            _session = session;
        }

        /// <summary>Milliseconds a blocking wait for a reply lasts.</summary>
        public int Timeout { get; set; } = 60000;

        public CancellationToken CancellationToken => _cts.Token;

        protected Task SendAsync(Request request) => SendAsync<object>(request, response => null);

        protected async Task<T> SendAsync<T>(Request request, Func<Response, T> deserialize)
        {
            var socket = await Socket().ConfigureAwait(false);
            var completion = new TaskCompletionSource<Response>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[request.Id] = completion;
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
            await _sendLock.WaitAsync(_cts.Token).ConfigureAwait(false);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
            }
            catch
            {
                _pending.TryRemove(request.Id, out _);
                throw;
            }
            finally
            {
                _sendLock.Release();
            }
            var response = await completion.Task.ConfigureAwait(false);
            if (response.Error != null) throw new JsonRpcException(response.Error);
            return deserialize(response);
        }

        protected T Deserialize<T>(Response response, string field)
        {
            var value = response.Result?[field];
            return value == null || value.Type == JTokenType.Null ? default(T) : value.ToObject<T>();
        }

        private Task<WebSocket> Socket()
        {
            lock (_pending)
            {
                if (_socket == null || _socket.IsFaulted || (_socket.IsCompleted && _socket.Result.State != WebSocketState.Open))
                {
                    var headers = new Dictionary<string, string>(_location.Headers) { ["X-Garvovex-Session"] = _session.Id };
                    _socket = WebSocketFactory.ConnectAsync(_location.Uri, headers, _cts.Token);
                    _socket.ContinueWith(t => Receive(t.Result), TaskContinuationOptions.OnlyOnRanToCompletion);
                }
                return _socket;
            }
        }

        private async Task Receive(WebSocket socket)
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (socket.State == WebSocketState.Open && !_cts.IsCancellationRequested)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token).ConfigureAwait(false);
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        var json = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                        var id = json["id"];
                        if (id != null && id.Type == JTokenType.Integer && _pending.TryRemove(id.Value<int>(), out var completion))
                        {
                            completion.TrySetResult(new Response(json));
                        }
                    }
                }
                Fail(new WebSocketException("The engine closed the connection"));
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private void Fail(Exception e)
        {
            foreach (var id in _pending.Keys.ToList())
            {
                if (_pending.TryRemove(id, out var completion)) completion.TrySetException(e);
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            Fail(new ObjectDisposedException(GetType().Name));
            var socket = _socket;
            if (socket != null && socket.Status == TaskStatus.RanToCompletion) socket.Result.Dispose();
        }
    }
}

namespace Garvovex.Sense.JsonRpc
{
    /// <summary>Where a connection goes and with which identity headers.</summary>
    public interface ILocation
    {
        Uri Uri { get; }
        IDictionary<string, string> Headers { get; }
        Task AsServiceAsync(GarvovexSenseService service, X509Certificate2Collection certificates);
        Task AsDirectConnectionAsync(string userDirectory, string userId, X509Certificate2Collection certificates);
    }

    public class Location : ILocation
    {
        private Location(Uri uri)
        {
            Uri = uri;
        }

        public static ILocation FromUri(Uri uri) => new Location(uri);

        public Uri Uri { get; }
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        public X509Certificate2Collection Certificates { get; private set; }

        /// <summary>Connects as the service account of the service.</summary>
        public Task AsServiceAsync(GarvovexSenseService service, X509Certificate2Collection certificates) =>
            AsDirectConnectionAsync("INTERNAL", CommunicationConstants.GetServiceAccountUserId(service), certificates);

        public Task AsDirectConnectionAsync(string userDirectory, string userId, X509Certificate2Collection certificates)
        {
            Headers["X-Garvovex-User"] = "UserDirectory=" + userDirectory + "; UserId=" + userId;
            Certificates = certificates;
            return Task.FromResult(0);
        }
    }

    public interface ISession
    {
        string Id { get; }
    }

    public class Session : ISession
    {
        private Session(string id)
        {
            Id = id;
        }

        public static ISession Random => new Session(Guid.NewGuid().ToString());

        public string Id { get; }
    }
}

namespace Garvovex.Sense.Communication.Communication.WebSocketProtocol
{
    public interface IWebSocketFactory
    {
        Task<System.Net.WebSockets.WebSocket> ConnectAsync(Uri uri, IDictionary<string, string> headers, CancellationToken cancellation);
    }

    public class WebSocketFactory : IWebSocketFactory
    {
        public async Task<System.Net.WebSockets.WebSocket> ConnectAsync(Uri uri, IDictionary<string, string> headers, CancellationToken cancellation)
        {
            var socket = new ClientWebSocket();
            foreach (var header in headers) socket.Options.SetRequestHeader(header.Key, header.Value);
            await socket.ConnectAsync(uri, cancellation).ConfigureAwait(false);
            return socket;
        }
    }
}
