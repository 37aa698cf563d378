/*
 * Runs the proxy through its HTTP port 8080 with plain HttpWebRequest and ClientWebSocket calls,
 * as a browser would, against an engine process that EngineFixture builds and starts once for the
 * class. The test constructor adds nine virtual proxies in the repository the first time it runs,
 * using a static flag under a lock, and waits until the proxy serves them. Each test uses its own
 * prefix, or its own user on the default prefix. Most tests follow one path. They get a ticket
 * from the proxy API and open a session with it, which the licence check refuses with 403. They
 * then grant the licence on the in-process meta session and repeat the request with the session
 * cookie to reach the engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Proxy.Domain.Model;
using Proxy.Settings;
using Xunit;
using static Proxy.Tests.ProxyFixture;

namespace Proxy.Tests
{
    /// <summary>
    /// Starts the engine stand-in (stubs/Engine) over TLS on localhost:4747, as the proxy reaches
    /// engines without -forcenossl, and stops it at the end.
    /// </summary>
    public sealed class EngineFixture : IDisposable
    {
        /// <summary>
        /// Handle of the started engine process, killed and released in Dispose.
        /// </summary>
        private readonly Process _engine;

        public EngineFixture()
        {
            // Walks up from the test binaries' folder until Program.sln is found, so the
            // stubs/Engine path resolves wherever the binaries sit under the solution tree.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Program.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            var output = Path.Combine(Path.GetTempPath(), "proxy-tests-engine");
            // Builds the engine project into a fixed temp folder. Standard output is read to the
            // end before WaitForExit so a full pipe cannot stall the build.
            using (var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{Path.Combine(root, "stubs", "Engine", "Engine.csproj")}\" -o \"{output}\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                build.StandardOutput.ReadToEnd();
                build.WaitForExit();
            }
            // --https true makes the engine listen over TLS on 4747.
            _engine = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(output, "Engine.dll")}\" --https true")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Empty handlers plus BeginOutputReadLine/BeginErrorReadLine keep draining both
            // redirected pipes, so the engine never blocks on a full output buffer.
            _engine.OutputDataReceived += (s, e) => { };
            _engine.ErrorDataReceived += (s, e) => { };
            _engine.BeginOutputReadLine();
            _engine.BeginErrorReadLine();
            // Polls every 300 ms for up to 60 s. The first TCP connect to 4747 that succeeds is
            // closed at once and ends the constructor; refused connects throw SocketException and
            // retry.
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                try
                {
                    using (var client = new TcpClient("localhost", 4747)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(300);
                }
            }
            // Reached only after 60 s without a successful connect.
            throw new TimeoutException("The engine stand-in did not start");
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited. The exception is ignored so the
            // handle is still disposed.
            try { _engine.Kill(); } catch { }
            _engine.Dispose();
        }
    }

    /// <summary>
    /// The proxy's listen ports (8443, and 8080 with AllowHttp, from seed-proxy.json): authentication,
    /// the licence request to the repository (whose stand-in always refuses), and the forwarding to
    /// the engine stand-in that sits behind that check.
    /// </summary>
    [Collection("proxy")]
    public class ForwardingTests : IClassFixture<EngineFixture>
    {
        private const string Http = "http://localhost:8080";
        private const string Https = "https://localhost:8443";
        private readonly ProxyFixture _proxy;

        /// <summary>
        /// Repository API on port 4242, where the tests change the configuration that the proxy
        /// takes in.
        /// </summary>
        private const string Repository = "https://localhost:4242/qrs";
        /// <summary>A load balancing module on this machine (LoadBalancingModuleBaseUri of "lbm").</summary>
        private const string LoadBalancingModule = "http://localhost:9410/lbm/";
        /// <summary>examples/SessionModule (016's RESTHost over HTTPS), the session module of "sm".</summary>
        private const string SessionModule = "https://localhost:9443/";
        /// <summary>
        /// Static because xUnit makes a new class instance per test; the lock and flag make the
        /// repository setup run once per test run.
        /// </summary>
        private static readonly object _virtualProxiesLock = new object();
        private static bool _virtualProxiesAdded;
        private static readonly List<string> _prioritized = new List<string>();

        public ForwardingTests(ProxyFixture proxy, EngineFixture engine)
        {
            _proxy = proxy;
            lock (_virtualProxiesLock)
            {
                // If AddVirtualProxies throws, the flag stays false, so the next test's
                // constructor tries the setup again.
                if (!_virtualProxiesAdded) AddVirtualProxies();
                _virtualProxiesAdded = true;
            }
        }

        /// <summary>
        /// Virtual proxies for header (static and dynamic user directory) and anonymous
        /// authentication and one with an external load balancing module, made in the repository
        /// as an administrator would; the proxy takes them in after the repository's notification.
        /// </summary>
        private static void AddVirtualProxies()
        {
            // An existing virtual proxy configuration serves as the template, so every new one
            // starts with all its fields filled.
            var template = JObject.Parse(Call("GET", Repository + "/virtualproxyconfig/b0000000-0000-4000-8000-000000000012").Body);
            // The local proxy service record. Its settings.virtualProxies list is what ties
            // virtual proxies to this proxy, so each new id is appended to it below.
            var proxyService = JObject.Parse(Call("GET", Repository + "/proxyservice/local").Body);
            // Each entry holds an id suffix, a URL prefix and the settings merged over the
            // template. The prefixes are the ones the tests below address.
            var added = new[]
            {
                ("f1", "hdr", new JObject { ["authenticationMethod"] = 1, ["headerAuthenticationHeaderName"] = "X-Fwd-User", ["headerAuthenticationStaticUserDirectory"] = "HDR" }),
                ("f2", "hdrdyn", new JObject { ["authenticationMethod"] = 2, ["headerAuthenticationHeaderName"] = "X-Fwd-User", ["headerAuthenticationDynamicUserDirectory"] = "$ud\\\\$id" }),
                ("f3", "anon", new JObject { ["anonymousAccessMode"] = 1 }),
                ("f4", "anonalways", new JObject { ["anonymousAccessMode"] = 2 }),
                ("f5", "lbm", new JObject { ["loadBalancingModuleBaseUri"] = LoadBalancingModule }),
                ("f6", "sm", new JObject { ["sessionModuleBaseUri"] = SessionModule }),
                ("f7", "short", new JObject { ["sessionInactivityTimeout"] = 1 }),
                ("f8", "changed", new JObject()),
                ("f9", "nodes", new JObject())
            };
            foreach (var (id, prefix, settings) in added)
            {
                var virtualProxy = (JObject)template.DeepClone();
                // Builds the id from the suffix. For "f1" this gives
                // b0000000-0000-4000-8000-0000000000f1; the tests read back ...f8 and ...f9 by
                // these ids.
                virtualProxy["id"] = "b0000000-0000-4000-8000-0000000000" + id;
                virtualProxy["prefix"] = prefix;
                // A cookie name per prefix. On the HTTP port the proxy appends "-HTTP", which is
                // why the tests read cookies such as X-Fwd-Session-hdr-HTTP.
                virtualProxy["sessionCookieHeaderName"] = "X-Fwd-Session-" + prefix;
                // Merge overwrites the template's properties of the same name with the entry's
                // settings and adds the rest.
                virtualProxy.Merge(settings);
                // Each creation must answer 201; a failed assertion ends the setup and, through
                // the flag above, leaves it to be retried.
                Assert.Equal(201, Call("POST", Repository + "/virtualproxyconfig", virtualProxy.ToString()).Status);
                ((JArray)proxyService["settings"]["virtualProxies"]).Add(new JObject { ["id"] = virtualProxy["id"] });
            }
            // One PUT of the proxy service with the whole extended list, after every virtual proxy
            // exists in the repository.
            Assert.Equal(200, Call("PUT", Repository + "/proxyservice/" + proxyService["id"], proxyService.ToString()).Status);
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                try
                {
                    // Ready once the proxy API answers 200 under /lbm and the HTTP port answers
                    // under /hdr. A WebException, meaning no answer at all, is swallowed and the
                    // check repeats every 500 ms for up to 60 s.
                    if (Call("GET", QpsApi + "/lbm/session").Status == 200 && Send("GET", Http + "/hdr/hub/").Status != 0) return;
                }
                catch (WebException)
                {
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("The proxy did not take in the new virtual proxies");
        }

        /// <summary>
        /// A snapshot of one response whose body has been read fully, so the connection can be
        /// closed before the test inspects it.
        /// </summary>
        private sealed class Answer
        {
            public int Status;
            public string Reason;
            public WebHeaderCollection Headers;
            public string Body;
            /// <summary>
            /// Splits the Set-Cookie value on ';' and returns the text after "name=" of the first
            /// matching part, or null. For example, "X-Fwd-Session-hdr-HTTP=abc; Path=/" with that
            /// name gives "abc".
            /// </summary>
            public string Cookie(string name) =>
                (Headers["Set-Cookie"] ?? "").Split(';').Select(p => p.Trim()).Where(p => p.StartsWith(name + "=")).Select(p => p.Substring(name.Length + 1)).FirstOrDefault();
        }

        /// <summary>
        /// Returns an Answer for any HTTP status. GetResponse throws WebException for 4xx and 5xx,
        /// and the response it carries is used as if returned. Only failures with no response reach
        /// the caller.
        /// </summary>
        private static Answer Send(string method, string uri, IDictionary<string, string> headers = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            // 20 s per request.
            request.Timeout = 20000;
            // Redirects are not followed, so tests can assert the 301 and 302 status codes and the
            // Location header themselves.
            request.AllowAutoRedirect = false;
            // Each call on a connection of its own: the proxy ends some connections after their answer.
            request.KeepAlive = false;
            // Accepts any server certificate, so HTTPS endpoints with test certificates, such as
            // the session module on 9443, can be called.
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            // A null header dictionary means no extra headers; each entry is set through the
            // Headers indexer.
            foreach (var header in headers ?? new Dictionary<string, string>()) request.Headers[header.Key] = header.Value;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse r)
            {
                response = r;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return new Answer { Status = (int)response.StatusCode, Reason = response.StatusDescription, Headers = response.Headers, Body = reader.ReadToEnd() };
        }

        /// <summary>
        /// Requests a ticket for the user in directory DIR from the proxy API under the given
        /// prefix. For example, prefix "/lbm" posts to QpsApi + "/lbm/ticket", and the ticket must
        /// then be used under that same prefix.
        /// </summary>
        private static string Ticket(string user, string prefix = "") =>
            (string)JObject.Parse(Call("POST", QpsApi + prefix + "/ticket", "{\"UserDirectory\":\"DIR\",\"UserId\":\"" + user + "\"}").Body)["Ticket"];

        /// <summary>
        /// What the repository would answer for a user with a licence: given to the session's meta
        /// session, the proxy's own record of the licence answer, as the licence step stores it.
        /// </summary>
        private void GrantAsTheLicenceStepWould(string sessionId, string prefix = "")
        {
            // Works on the proxy's objects inside the test process, so the next request with that
            // session id passes the licence step. The prefix is given without a slash ("lbm"), and
            // "" selects the default virtual proxy.
            _proxy.Resolve<IVirtualProxyRepository>().GetProxyFromPrefix(prefix).SessionClient.GetMetaSession(sessionId)
                .ProcessAccessTypeResult(new AccessTypeResult { AccessGranted = true, AccessType = AccessTypeEnum.NamedCals, Duration = "PT1H" });
        }

        [Fact]
        public void ATicketLogsInTheLicenceIsRefusedAndPastTheCheckTheEngineAnswers()
        {
            // Without a ticket the browser is sent to the login module.
            var unauthenticated = Send("GET", Http + "/hub/hello?x=1");
            // The default virtual proxy has no anonymous access, so an unknown visitor gets 302.
            Assert.Equal(302, unauthenticated.Status);

            // The ticket authenticates the user, but the licence step refuses, giving 403. The
            // proxy still sets the session cookie and lists the session in its API.
            var refused = Send("GET", Http + "/hub/hello?x=1&garvovexTicket=" + Ticket("fwd1"));
            Assert.Equal(403, refused.Status);
            Assert.Contains("The access request failed", refused.Body);
            var session = refused.Cookie("X-Garvovex-Session-HTTP");
            Assert.False(string.IsNullOrEmpty(session));
            Assert.Contains(session, Call("GET", QpsApi + "/session/" + session).Body);

            GrantAsTheLicenceStepWould(session);
            // The second request carries only the cookie and no ticket. After the grant it reaches
            // the engine, which echoes the path and query unchanged.
            var forwarded = Send("GET", Http + "/hub/hello?x=1", new Dictionary<string, string> { ["Cookie"] = "X-Garvovex-Session-HTTP=" + session });
            Assert.Equal(200, forwarded.Status);
            var echo = JObject.Parse(forwarded.Body);
            Assert.Equal("/hub/hello", (string)echo["path"]);
            Assert.Equal("?x=1", (string)echo["query"]);
        }
            /// <summary>
            /// Opens a socket with the session cookie in its Cookie header, waiting up to 20 s for
            /// the handshake.
            /// </summary>
            private static ClientWebSocket OpenWebSocket(string uri, string cookie)
        {
            var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Cookie", cookie);
            // No pings of the client's own: each one the proxy passes on counts as the session's activity.
            socket.Options.KeepAliveInterval = TimeSpan.Zero;
            socket.ConnectAsync(new Uri(uri), CancellationToken.None).Wait(20000);
            return socket;
        }

        /// <summary>
        /// Reads one whole message by appending fragments from a 64 KiB buffer until EndOfMessage.
        /// It returns null on a Close frame and fails the test if any fragment takes longer than
        /// the given seconds.
        /// </summary>
        private static string Receive(ClientWebSocket socket, int seconds = 20)
        {
            var buffer = new byte[65536];
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                var receive = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                Assert.True(receive.Wait(seconds * 1000), "no WebSocket message within " + seconds + " s");
                result = receive.Result;
                if (result.MessageType == WebSocketMessageType.Close) return null;
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            } while (!result.EndOfMessage);
            return text.ToString();
        }

        [Fact]
        public void AWebSocketIsRefusedByTheLicenceAndPastTheCheckReachesTheEngine()
        {
            var refused = Send("GET", Http + "/hub/hello?garvovexTicket=" + Ticket("fwd2"));
            var session = refused.Cookie("X-Garvovex-Session-HTTP");
            var cookie = "X-Garvovex-Session-HTTP=" + session;

            using (var socket = OpenWebSocket("ws://localhost:8080/hub/ws", cookie))
            {
                // Before the grant the socket opens, but the proxy's message on it reports
                // AccessDenied.
                Assert.Contains("AccessDenied", Receive(socket));
            }

            GrantAsTheLicenceStepWould(session);
            using (var socket = OpenWebSocket("ws://localhost:8080/hub/ws", cookie))
            {
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("hello engine")), WebSocketMessageType.Text, true, CancellationToken.None).Wait(20000);
                // The proxy's own message (who is logged in) comes ahead of the engine's first one.
                Assert.Contains("fwd2", Receive(socket));
                // The engine echoes the text sent, after the proxy's own message naming the user.
                Assert.Equal("hello engine", Receive(socket));
            }
        }
    
        [Fact]
        public void AHeaderLogsInWithAStaticOrADynamicUserDirectory()
        {
            // Without the header there is no login: a header virtual proxy has no login module to send to.
            var withoutHeader = Send("GET", Http + "/hdr/hub/");
            Assert.Equal(401, withoutHeader.Status);

            var refused = Send("GET", Http + "/hdr/hub/", new Dictionary<string, string> { ["X-Fwd-User"] = "hal" });
            Assert.Equal(403, refused.Status);
            Assert.NotNull(refused.Cookie("X-Fwd-Session-hdr-HTTP"));
            // The user hal is created in the static directory HDR from the header alone, even
            // though the licence step then refuses with 403.
            Assert.Contains("\"hal\"", Call("GET", QpsApi + "/hdr/user/HDR/hal").Body);

            // On the dynamic virtual proxy the header value carries the directory: DYN\ida yields
            // user ida in directory DYN.
            Assert.Equal(403, Send("GET", Http + "/hdrdyn/hub/", new Dictionary<string, string> { ["X-Fwd-User"] = "DYN\\ida" }).Status);
            Assert.Contains("\"ida\"", Call("GET", QpsApi + "/hdrdyn/user/DYN/ida").Body);
            // A value without a directory part cannot be split and is answered 400.
            Assert.Equal(400, Send("GET", Http + "/hdrdyn/hub/", new Dictionary<string, string> { ["X-Fwd-User"] = "no-directory" }).Status);
        }

        [Fact]
        public void AVirtualProxyChangedAtTheRepositoryIsAppliedByTheRunningProxy()
        {
            // Before the change, /changed has no anonymous access and redirects with 302.
            Assert.Equal(302, Send("GET", Http + "/changed/hub/").Status);
            var virtualProxy = JObject.Parse(Call("GET", Repository + "/virtualproxyconfig/b0000000-0000-4000-8000-0000000000f8").Body);
            virtualProxy["sessionCookieHeaderName"] = "X-Fwd-Renamed";
            virtualProxy["anonymousAccessMode"] = 1;

            // Enables anonymous access and renames the cookie, so that once the change is applied
            // a plain request gets a session cookie named X-Fwd-Renamed-HTTP.
            Assert.Equal(200, Call("PUT", Repository + "/virtualproxyconfig/" + virtualProxy["id"], virtualProxy.ToString()).Status);

            // The repository notifies the proxy, which polls its settings again.
            WaitFor(() => Send("GET", Http + "/changed/hub/").Cookie("X-Fwd-Renamed-HTTP") != null, "The changed virtual proxy was not applied");
        }

        [Fact]
        public void ALoadBalancingNodeChangeIsAppliedInPlaceAndASessionOpenedBeforeItStays()
        {
            // The session is opened before the node list changes, so the test can show it outlives
            // the change.
            var session = Send("GET", Http + "/nodes/hub/?garvovexTicket=" + Ticket("fwd6", "/nodes")).Cookie("X-Fwd-Session-nodes-HTTP");
            var settings = _proxy.Resolve<IProxyConfiguration>();
            // Keeps the settings object for /nodes so Assert.Same below can tell an in-place
            // update from a replacement.
            var before = settings.ProxySettings.ProxyService.Settings.VirtualProxies.Single(vp => vp.Prefix == "nodes");
            var virtualProxy = JObject.Parse(Call("GET", Repository + "/virtualproxyconfig/b0000000-0000-4000-8000-0000000000f9").Body);
            virtualProxy["loadBalancingServerNodes"] = new JArray();

            Assert.Equal(200, Call("PUT", Repository + "/virtualproxyconfig/" + virtualProxy["id"], virtualProxy.ToString()).Status);

            // Retried until the proxy's own settings show an empty node list for /nodes.
            WaitFor(() => !settings.ProxySettings.ProxyService.Settings.VirtualProxies.Single(vp => vp.Prefix == "nodes").LoadBalancingServerNodes.Any(),
                "The load balancing node change was not applied");
            // Applied to the virtual proxy the proxy already had, not by a restart with new settings.
            Assert.Same(before, settings.ProxySettings.ProxyService.Settings.VirtualProxies.Single(vp => vp.Prefix == "nodes"));
            // The session from before the change is still listed by the proxy API.
            Assert.Contains(session, Call("GET", QpsApi + "/nodes/session/" + session).Body);
        }

        [Fact]
        public void AnonymousAccessGivesAnAnonymousSessionAndAlwaysAnonymousIgnoresTickets()
        {
            // The default virtual proxy still redirects, while /anon answers at once with a
            // session.
            Assert.Equal(302, Send("GET", Http + "/hub/").Status);

            // Anonymous mode 1 gives an anonymous session with no ticket; the licence step still
            // refuses with 403.
            var anonymous = Send("GET", Http + "/anon/hub/");
            Assert.Equal(403, anonymous.Status);
            var session = JObject.Parse(Call("GET", QpsApi + "/anon/session/" + anonymous.Cookie("X-Fwd-Session-anon-HTTP")).Body);
            Assert.Equal("NONE", (string)session["UserDirectory"]);
            Assert.StartsWith("anonymous", (string)session["UserId"]);

            // Anonymous mode 2 gives an anonymous session even when a valid ticket for fwd3 is
            // presented.
            var always = Send("GET", Http + "/anonalways/hub/?garvovexTicket=" + Ticket("fwd3", "/anonalways"));
            Assert.Equal("NONE", (string)JObject.Parse(Call("GET", QpsApi + "/anonalways/session/" + always.Cookie("X-Fwd-Session-anonalways-HTTP")).Body)["UserDirectory"]);
        }
    
        [Fact]
        public void AnExternalLoadBalancingModulePrioritizesTheEngines()
        {
            var calls = new List<JObject>();
            // An HttpListener on port 9410 plays the load balancing module that the /lbm virtual
            // proxy points at.
            using (var module = new HttpListener())
            {
                module.Prefixes.Add(LoadBalancingModule);
                module.Start();
                // The module answers with the engines it was given, in reverse order.
                module.BeginGetContext(Serve, null);
                // Arms the next BeginGetContext before handling the current request, so concurrent
                // calls are accepted. Once the listener stops at the end of the using block,
                // EndGetContext throws and the handler returns.
                void Serve(IAsyncResult result)
                {
                    HttpListenerContext context;
                    try { context = module.EndGetContext(result); } catch (Exception) { return; }
                    module.BeginGetContext(Serve, null);
                    var request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                    lock (calls) calls.Add(request);
                    // Modifies the same JObject already stored in calls, so calls holds the
                    // reversed list. With one engine both orders are the same.
                    request["GarvovexSenseEngines"] = new JArray(((JArray)request["GarvovexSenseEngines"]).Reverse());
                    // Only /lbm/loadbalancing/prioritize gets the reordered request back; any
                    // other path gets "{}".
                    var answer = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/lbm/loadbalancing/prioritize" ? request.ToString() : "{}");
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }

                var session = Send("GET", Http + "/lbm/hub/?garvovexTicket=" + Ticket("fwd4", "/lbm")).Cookie("X-Fwd-Session-lbm-HTTP");
                GrantAsTheLicenceStepWould(session, "lbm");
                var forwarded = Send("GET", Http + "/lbm/hub/page", new Dictionary<string, string> { ["Cookie"] = "X-Fwd-Session-lbm-HTTP=" + session });
                Assert.Equal(200, forwarded.Status);
                Assert.Equal("/hub/page", (string)JObject.Parse(forwarded.Body)["path"]);
                lock (calls)
                {
                    // Exactly one prioritize-or-other call was made for one forwarded hub page.
                    // The hub is named "__hub", and the only engine is the wss address on 4747.
                    Assert.Single(calls);
                    Assert.Equal("__hub", (string)calls[0]["AppName"]);
                    Assert.Equal("wss://localhost:4747/", (string)calls[0]["GarvovexSenseEngines"][0]);
                }
            }
        }
    
        [Fact]
        public void ThePersonalApiShowsTheUserAndLogoutEndsTheSessionAndTellsItsWebSocket()
        {
            var session = Send("GET", Http + "/hub/?garvovexTicket=" + Ticket("fwd5")).Cookie("X-Garvovex-Session-HTTP");
            var cookie = new Dictionary<string, string> { ["Cookie"] = "X-Garvovex-Session-HTTP=" + session };
            Assert.Contains(session, Call("GET", QpsApi + "/session").Body);
            // The personal API identifies the session's user from the cookie alone.
            Assert.Contains("\"userId\":\"fwd5\"", Send("GET", Http + "/qps/user", cookie).Body);
            Assert.Contains(Send("GET", Http + "/qps/restarted").Body, new[] { "true", "false" });
            // While the session is active, /qps/logout answers 400.
            Assert.Equal(400, Send("GET", Http + "/qps/logout", cookie).Status);

            GrantAsTheLicenceStepWould(session);
            using (var socket = OpenWebSocket("ws://localhost:8080/hub/ws", cookie["Cookie"]))
            {
                // The proxy joins the socket to the session after it has passed on the engine's handshake answer;
                // its own first message, ahead of the engine's first one, comes once it has.
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("hello engine")), WebSocketMessageType.Text, true, CancellationToken.None).Wait(20000);
                // The socket joins the session only after the handshake; waiting for the proxy's
                // message here makes sure the DELETE below reaches it.
                Assert.Contains("fwd5", Receive(socket));
                Assert.Equal("hello engine", Receive(socket));
                // DELETE on /qps/user ends the session with 204 and sends a Logout message on the
                // joined socket.
                Assert.Equal(204, Send("DELETE", Http + "/qps/user", cookie).Status);
                Assert.Contains("Logout", Receive(socket));
            }
            Assert.Equal(404, Call("GET", QpsApi + "/session/" + session).Status);
            // Afterwards the user endpoint reports an inactive session, and logout now answers
            // 200.
            Assert.Contains("\"session\":\"inactive\"", Send("GET", Http + "/qps/user", cookie).Body);
            Assert.Equal(200, Send("GET", Http + "/qps/logout", cookie).Status);
        }
    
        [Fact]
        public void RedirectsPreflightsErrorPagesAndTheContentCache()
        {
            var login = Send("GET", Http + "/login");
            // /login is moved permanently to the hub.
            Assert.Equal(301, login.Status);
            Assert.Equal("http://localhost:8080/hub/", login.Headers["Location"]);
            var unknown = Send("GET", Http + "/nothing/here");
            Assert.Equal(404, unknown.Status);
            Assert.Contains("Unknown URL", unknown.Body);

            // A CORS preflight passes only when its requested headers are allowed:
            // X-Garvovex-Xrfkey gives 200 with the origin echoed, while X-Other gives 400.
            var preflight = new Dictionary<string, string> { ["Origin"] = "http://localhost", ["Access-Control-Request-Method"] = "GET", ["Access-Control-Request-Headers"] = "X-Garvovex-Xrfkey" };
            var allowed = Send("OPTIONS", Http + "/hub/data", preflight);
            Assert.Equal(200, allowed.Status);
            Assert.Equal("http://localhost", allowed.Headers["Access-Control-Allow-Origin"]);
            preflight["Access-Control-Request-Headers"] = "X-Other";
            Assert.Equal(400, Send("OPTIONS", Http + "/hub/data", preflight).Status);

            var session = Send("GET", Http + "/hub/?garvovexTicket=" + Ticket("fwd6")).Cookie("X-Garvovex-Session-HTTP");
            GrantAsTheLicenceStepWould(session);
            var cookie = "X-Garvovex-Session-HTTP=" + session;
            // The first request is fresh, so the engine echoes X-Probe "one".
            var first = Send("GET", Http + "/hub/cached", new Dictionary<string, string> { ["Cookie"] = cookie, ["X-Probe"] = "one" });
            Assert.Equal("one", (string)JObject.Parse(first.Body)["headers"]["X-Probe"]);
            // The answer is stored once it has gone to the client: a later request gets the stored one.
            Answer cached = null;
            // Up to 20 tries, 200 ms apart. A try counts as cached when the echoed X-Probe differs
            // from the one just sent, meaning an earlier stored answer came back.
            for (var attempt = 0; attempt < 20 && cached == null; attempt++)
            {
                var answer = Send("GET", Http + "/hub/cached", new Dictionary<string, string> { ["Cookie"] = cookie, ["X-Probe"] = "try" + attempt });
                if ((string)JObject.Parse(answer.Body)["headers"]["X-Probe"] != "try" + attempt) cached = answer;
                else Thread.Sleep(200);
            }
            Assert.NotNull(cached);
            // Answers served from the cache carry an Age header.
            Assert.NotNull(cached.Headers["Age"]);
            // Cache-Control: no-cache bypasses the stored answer, so the new probe value "three"
            // comes back.
            var fetched = Send("GET", Http + "/hub/cached", new Dictionary<string, string> { ["Cookie"] = cookie, ["X-Probe"] = "three", ["Cache-Control"] = "no-cache" });
            Assert.Equal("three", (string)JObject.Parse(fetched.Body)["headers"]["X-Probe"]);
        }
    
        [Fact]
        public void AnExternalSessionModuleKeepsTheSessionsUntilLogout()
        {
            // Same upward search for Program.sln as in EngineFixture, used as the working
            // directory for the build and the certificate script.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Program.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // Runs a program to completion and fails the test with its output if the exit code is
            // not 0. It returns the trimmed output.
            string Run(string program, string arguments)
            {
                using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root }))
                {
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Assert.True(process.ExitCode == 0, program + " " + arguments + ": " + output);
                    return output.Trim();
                }
            }
            var output = Path.Combine(Path.GetTempPath(), "proxy-tests-sessionmodule");
            Run("dotnet", $"build examples/SessionModule/SessionModule.csproj -o \"{output}\"");
            // The script's last output line is taken as the certificate thumbprint passed to the
            // module.
            var thumbprint = Run("sh", "examples/SessionModule/make-cert.sh " + Path.Combine(Path.GetTempPath(), "proxy-tests-sessionmodule-cert")).Split('\n').Last();
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(output, "SessionModule.exe")}\" -port=9443 -thumbprint={thumbprint}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Puts stubs/netsh first on PATH, so the module's netsh calls find that directory
            // before any other.
            start.EnvironmentVariables["PATH"] = Path.Combine(root, "stubs", "netsh") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var module = Process.Start(start))
            {
                try
                {
                    module.OutputDataReceived += (s, e) => { };
                    module.ErrorDataReceived += (s, e) => { };
                    module.BeginOutputReadLine();
                    module.BeginErrorReadLine();
                    // Lists the module's sessions. The same key goes in the xrfkey query and the
                    // X-Garvovex-XrfKey header, as the module's API requires them to match.
                    string ModuleSessions()
                    {
                        const string key = "0123456789abcdef";
                        return Send("GET", SessionModule + "session?xrfkey=" + key, new Dictionary<string, string> { ["X-Garvovex-XrfKey"] = key }).Body;
                    }
                    var watch = Stopwatch.StartNew();
                    // Polls every 500 ms until the list comes back as a JSON array, failing after
                    // 60 s.
                    while (true)
                    {
                        try { if (ModuleSessions().StartsWith("[")) break; } catch (WebException) { }
                        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "The session module did not start");
                        Thread.Sleep(500);
                    }

                    var refused = Send("GET", Http + "/sm/hub/?garvovexTicket=" + Ticket("fwd7", "/sm"));
                    Assert.Equal(403, refused.Status);
                    var session = refused.Cookie("X-Fwd-Session-sm-HTTP");
                    // With a session module set, the refused login's session is stored in the
                    // module as well as listed by the proxy.
                    Assert.Contains(session, ModuleSessions());
                    Assert.Contains(session, Call("GET", QpsApi + "/sm/session").Body);

                    // Logout removes the session from both the module and the proxy.
                    Assert.Equal(204, Send("DELETE", Http + "/sm/qps/user", new Dictionary<string, string> { ["Cookie"] = "X-Fwd-Session-sm-HTTP=" + session }).Status);
                    Assert.DoesNotContain(session, ModuleSessions());
                    Assert.Equal(404, Call("GET", QpsApi + "/sm/session/" + session).Status);
                }
                finally
                {
                    // Kill is attempted even when an assertion failed. An exception from an exited
                    // process is ignored, and the using block disposes the handle.
                    try { module.Kill(); } catch { }
                }
            }
        }
    
        [Fact]
        public void AnInactiveSessionTimesOutAndItsWebSocketIsTold()
        {
            var session = Send("GET", Http + "/short/hub/?garvovexTicket=" + Ticket("fwd8", "/short")).Cookie("X-Fwd-Session-short-HTTP");
            GrantAsTheLicenceStepWould(session, "short");
            using (var socket = OpenWebSocket("ws://localhost:8080/short/hub/ws", "X-Fwd-Session-short-HTTP=" + session))
            {
                // One minute of inactivity (sessionInactivityTimeout 1) ends the session; the proxy's
                // own message and the engine's keep-alive pings may come first.
                var watch = Stopwatch.StartNew();
                string message;
                // Each read waits up to 90 s. The loop ends at the timeout message, at a Close
                // frame (null), or after 90 s in all.
                do message = Receive(socket, 90);
                while (message != null && !message.Contains("Session timed out due to inactivity") && watch.Elapsed < TimeSpan.FromSeconds(90));
                Assert.Contains("Session timed out due to inactivity", message);
            }
            // The timed-out session is gone from the proxy API.
            Assert.Equal(404, Call("GET", QpsApi + "/short/session/" + session).Status);
        }
    }
}
