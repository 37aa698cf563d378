// Stand-in for the engine: one WebSocket. JSON-RPC 2.0 requests are started in arrival order and
// answered when each is done, so replies go out by `id` in any order (GetProgress is answered while DoReloadEx is pending);
// a message that is not a JSON-RPC request is sent back as it came.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Engine
{
    public sealed class Session
    {
        private sealed class RpcException : Exception
        {
            public int Code;
            public string Parameter;
            public RpcException(int code, string message, string parameter) : base(message) { Code = code; Parameter = parameter; }
        }

        /// <summary>Text as it is: no \u escapes for quotes or angle brackets.</summary>
        public static readonly JsonSerializerOptions Wire = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private readonly WebSocket _socket;
        private readonly EngineState _engine;
        private readonly ILogger _log;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<int, Doc> _docs = new ConcurrentDictionary<int, Doc>();
        private readonly ConcurrentDictionary<long, Reload> _reloads = new ConcurrentDictionary<long, Reload>();
        private int _nextHandle;
        private long _latestReloadId;

        public Session(WebSocket socket, EngineState engine, ILogger log)
        {
            _socket = socket;
            _engine = engine;
            _log = log;
        }

        public async Task Run(CancellationToken aborted)
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _socket.ReceiveAsync(buffer, aborted);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            return;
                        }
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    var bytes = message.ToArray();
                    var request = result.MessageType == WebSocketMessageType.Text ? AsRequest(bytes) : null;
                    // A request starts in arrival order and runs on without holding up the next
                    // one: only a reload waits, and it answers when it ends.
                    if (request != null)
                        _ = Answer(request);
                    else
                        await Send(bytes, result.MessageType);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
            {
                _log.LogInformation("WebSocket ended: {Message}", e.Message);
            }
            finally
            {
                foreach (var reload in _reloads.Values) reload.Cancel.Cancel();
            }
        }

        /// <summary>A JSON object with a method name is a JSON-RPC request; anything else is echoed.</summary>
        private static JsonObject AsRequest(byte[] bytes)
        {
            try
            {
                // Unlike a JSON-RPC 2.0 server, this stub never checks that "jsonrpc" is "2.0",
                // and it echoes a batch (a JSON array of requests) as it came instead of answering
                // it with an array of responses.
                return JsonNode.Parse(bytes) is JsonObject o && o["method"] is JsonValue m && m.GetValueKind() == JsonValueKind.String ? o : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private async Task Send(byte[] bytes, WebSocketMessageType type)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (_socket.State == WebSocketState.Open)
                    await _socket.SendAsync(bytes, type, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task Answer(JsonObject request)
        {
            // When the request carries "id": null, this reads as null, so the request gets no
            // reply. JSON-RPC 2.0 counts only a request with no id member as a notification and
            // still answers an explicit null id.
            var id = request["id"]?.DeepClone();
            var method = request["method"].GetValue<string>();
            JsonObject reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
            try
            {
                reply["result"] = await Call(method, HandleOf(request), request["params"], id);
            }
            catch (RpcException e)
            {
                reply["error"] = new JsonObject { ["code"] = e.Code, ["parameter"] = e.Parameter, ["message"] = e.Message };
            }
            catch (Exception e)
            {
                _log.LogError(e, "{Method} failed", method);
                reply["error"] = new JsonObject { ["code"] = -32603, ["parameter"] = "", ["message"] = e.Message };
            }
            // A request without an id is a notification: it gets no reply.
            if (id == null) return;
            await Send(Encoding.UTF8.GetBytes(reply.ToJsonString(Wire)), WebSocketMessageType.Text);
        }

        private static int HandleOf(JsonObject request) =>
            request["handle"] is JsonValue h && h.GetValueKind() == JsonValueKind.Number ? h.GetValue<int>() : -1;

        /// <summary>A parameter given by position (params array) or by name (params object).</summary>
        private static JsonNode Param(JsonNode parameters, int index, string name) =>
            parameters switch
            {
                JsonArray a => index < a.Count ? a[index] : null,
                JsonObject o => o[name],
                _ => null
            };

        private Doc DocOf(int handle) =>
            _docs.TryGetValue(handle, out var doc) ? doc : throw new RpcException(-32602, "Invalid Params", "Invalid handle");

        private async Task<JsonObject> Call(string method, int handle, JsonNode parameters, JsonNode id)
        {
            switch (method)
            {
                case "QTProduct":
                    return new JsonObject { ["qReturn"] = "Engine stand-in" };

                case "OpenDoc":
                {
                    var appId = Param(parameters, 0, "qDocName")?.ToString();
                    if (string.IsNullOrEmpty(appId)) throw new RpcException(-32602, "Invalid Params", "qDocName");
                    // Opening the same app again on this socket gives the handle it already has.
                    var doc = _docs.Values.FirstOrDefault(d => d.AppId.Equals(appId, StringComparison.OrdinalIgnoreCase));
                    if (doc == null)
                    {
                        doc = new Doc { Handle = Interlocked.Increment(ref _nextHandle), AppId = appId, Name = _engine.NameOf(appId) };
                        _docs[doc.Handle] = doc;
                        _log.LogInformation("Opened {AppId} ({Name}) as handle {Handle}", appId, doc.Name, doc.Handle);
                    }
                    return new JsonObject
                    {
                        ["qReturn"] = new JsonObject { ["qType"] = "Doc", ["qHandle"] = doc.Handle, ["qGenericId"] = doc.AppId }
                    };
                }

                case "ClearAll":
                    DocOf(handle);
                    return new JsonObject();

                case "DoReloadEx":
                {
                    var doc = DocOf(handle);
                    var requestId = id is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? v.GetValue<long>() : 0;
                    var reload = new Reload(doc);
                    _reloads[requestId] = reload;
                    Interlocked.Exchange(ref _latestReloadId, requestId);
                    _log.LogInformation("Reload of {AppId} ({Name}) started, request {RequestId}", doc.AppId, doc.Name, requestId);
                    var (success, file) = await reload.Run(_engine);
                    _log.LogInformation("Reload of {AppId} {Result}, script log {File}", doc.AppId, success ? "succeeded" : "failed", file);
                    return new JsonObject { ["qResult"] = new JsonObject { ["qSuccess"] = success, ["qScriptLogFile"] = file } };
                }

                case "DoSave":
                {
                    var doc = DocOf(handle);
                    Directory.CreateDirectory(_engine.AppFolder);
                    var saved = new JsonObject
                    {
                        ["appId"] = doc.AppId,
                        ["name"] = doc.Name,
                        ["fileName"] = Param(parameters, 0, "qFileName")?.ToString() ?? "",
                        ["lastReloadTime"] = doc.LastReloadTime?.ToString("o"),
                        ["lastReloadSucceeded"] = doc.LastReloadSucceeded,
                        ["savedAt"] = DateTime.UtcNow.ToString("o")
                    };
                    await File.WriteAllTextAsync(Path.Combine(_engine.AppFolder, doc.AppId + ".json"), saved.ToJsonString());
                    return new JsonObject();
                }

                case "GetProgress":
                {
                    var requested = Param(parameters, 0, "qRequestId");
                    long requestId = requested is JsonValue r && r.GetValueKind() == JsonValueKind.Number ? r.GetValue<long>() : 0;
                    // Request id 0 means the latest reload of this socket.
                    if (requestId == 0) requestId = Interlocked.Read(ref _latestReloadId);
                    var progress = _reloads.TryGetValue(requestId, out var reload) ? reload.Progress() : Reload.NoProgress();
                    return new JsonObject { ["qProgressData"] = progress };
                }

                case "CancelReload":
                    foreach (var reload in _reloads.Values.Where(r => !r.Finished)) reload.Cancel.Cancel();
                    return new JsonObject();

                default:
                    throw new RpcException(-32601, "Method not found", method);
            }
        }
    }
}
