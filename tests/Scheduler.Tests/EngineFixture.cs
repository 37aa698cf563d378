/*
 * Plays a JSON-RPC 2.0 engine over WebSocket on localhost:14747, and is enough to drive a
 * scheduler reload in tests. Accept runs in the background and hands each connection to Serve.
 * Serve answers the HTTP upgrade, then reads client frames one at a time, records each method name
 * in Calls, and replies with a canned result for that method. DoReloadEx answers after 3 s, and
 * replies from pending calls can overlap, so writes on one connection are serialized with a lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Scheduler.Tests
{
    /// <summary>
    /// A small engine for the tests: JSON-RPC 2.0 over a plain WebSocket (RFC 6455 text frames over a
    /// TcpListener) on localhost:14747, answering the calls of a reload (QTProduct, OpenDoc, ClearAll,
    /// DoReloadEx, GetProgress, DoSave, CancelReload) and recording the method names.
    /// </summary>
    public sealed class EngineFixture : IDisposable
    {
        public const int Port = 14747;
        /// <summary>
        /// The port is fixed, so the constructor throws if something else already listens on it.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, Port);

        public EngineFixture()
        {
            _listener.Start();
            // Fire and forget: the loop lives until Dispose stops the listener.
            Task.Run(Accept);
        }

        /// <summary>
        /// Every request's method name is recorded in arrival order, so tests can check which calls
        /// a reload made.
        /// </summary>
        public ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // Stopping the listener makes the pending accept throw, which ends the loop.
                    return;
                }
                // Each connection is served on its own task, so several clients can talk at once.
                var _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII, false, 1, true);
                string line, key = null;
                // Reads the upgrade request's header lines up to the blank line. The key follows
                // the 18-character "Sec-WebSocket-Key:" prefix, which is matched without regard to
                // case.
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
                }
                string accept;
                // Sec-WebSocket-Accept is the Base64 SHA-1 of the client key joined with the fixed
                // GUID that RFC 6455 defines.
                using (var sha1 = SHA1.Create()) accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var handshake = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                stream.Write(handshake, 0, handshake.Length);
                // Replies are written from continuation tasks that can run at the same time, so
                // this lock keeps their frames from interleaving on the stream.
                var writeLock = new object();
                while (true)
                {
                    var message = ReadFrame(stream);
                    // A close frame or the end of the stream ends the connection.
                    if (message == null) return;
                    var request = JObject.Parse(message);
                    var method = (string)request["method"];
                    Calls.Enqueue(method);
                    // A reload answers after a while, so progress requests are answered while it is pending.
                    var delay = method == "DoReloadEx" ? 3000 : 0;
                    var __ = Task.Delay(delay).ContinueWith(t =>
                    {
                        // The request id is echoed back, so the client can match a delayed reply
                        // to its call.
                        var reply = new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"], ["result"] = Result(method) };
                        lock (writeLock) WriteFrame(stream, reply.ToString(Newtonsoft.Json.Formatting.None));
                    });
                }
            }
        }

        /// <summary>
        /// ClearAll, DoSave, CancelReload and any other method get an empty result. GetProgress
        /// always reports started, not finished, with 1 of 2 done.
        /// </summary>
        private static JObject Result(string method)
        {
            switch (method)
            {
                case "QTProduct": return new JObject { ["qReturn"] = "Test engine" };
                case "OpenDoc": return new JObject { ["qReturn"] = new JObject { ["qType"] = "Doc", ["qHandle"] = 1 } };
                case "DoReloadEx": return new JObject { ["qResult"] = new JObject { ["qSuccess"] = true, ["qScriptLogFile"] = "/logs/reload.log" } };
                case "GetProgress": return new JObject { ["qProgressData"] = new JObject { ["qStarted"] = true, ["qFinished"] = false, ["qCompleted"] = 1, ["qTotal"] = 2 } };
                default: return new JObject();
            }
        }

        private static string ReadFrame(Stream stream)
        {
            var header = ReadExactly(stream, 2);
            // The low four bits of the first byte are the opcode, and 8 is a close frame.
            if (header == null || (header[0] & 0x0f) == 8) return null;
            // A 7-bit length of 126 means a 16-bit big-endian length follows, and 127 means a
            // 64-bit one. The 8 bytes are reversed so BitConverter reads them on a little-endian
            // machine; for example, 0x7E then 0x01 0x2C gives 300.
            long length = header[1] & 0x7f;
            if (length == 126) length = (ReadExactly(stream, 2) is byte[] l2 ? (l2[0] << 8) | l2[1] : 0);
            else if (length == 127) length = BitConverter.ToInt64(Enumerable.Reverse(ReadExactly(stream, 8)).ToArray(), 0);
            // Client frames carry a 4-byte mask when the high bit of the second byte is set. An
            // unmasked frame uses four zero bytes, which leave the payload unchanged.
            var mask = (header[1] & 0x80) != 0 ? ReadExactly(stream, 4) : new byte[4];
            var payload = ReadExactly(stream, (int)length);
            // Unmasking XORs byte i with mask[i % 4].
            for (var i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
            return Encoding.UTF8.GetString(payload);
        }

        private static void WriteFrame(Stream stream, string text)
        {
            var payload = Encoding.UTF8.GetBytes(text);
            // 0x81 is a final text frame. Lengths under 126 fit in the second byte; otherwise 126
            // is followed by a 16-bit big-endian length, so 300 bytes give 0x81, 126, 0x01, 0x2C.
            // Server frames are never masked.
            var header = payload.Length < 126
                ? new byte[] { 0x81, (byte)payload.Length }
                : new byte[] { 0x81, 126, (byte)(payload.Length >> 8), (byte)payload.Length };
            stream.Write(header, 0, header.Length);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops; it returns null if the
        /// stream ends first.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            // Stopping the listener ends the Accept loop; connections already open stay with their
            // Serve tasks.
            _listener.Stop();
        }
    }
}
