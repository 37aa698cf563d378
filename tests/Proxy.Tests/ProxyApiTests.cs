using System;
using System.Collections.Concurrent;
using System.Linq;
using Newtonsoft.Json.Linq;
using Proxy.Domain.Model;
using Proxy.Notification;
using Proxy.Settings;
using Xunit;
using static Proxy.Tests.ProxyFixture;

namespace Proxy.Tests
{
    /// <summary>
    /// The proxy as Service.Main starts it, against the repository stand-in: its settings come from
    /// the repository, its REST API answers on 4243 under /qps and under a virtual proxy's prefix.
    /// </summary>
    [Collection("proxy")]
    public class ProxyApiTests
    {
        private readonly ProxyFixture _proxy;

        public ProxyApiTests(ProxyFixture proxy)
        {
            _proxy = proxy;
        }

        [Fact]
        public void StartReadsTheProxySettingsFromTheRepository()
        {
            var settings = _proxy.Resolve<IProxyConfiguration>().ProxySettings.ProxyService.Settings;
            Assert.Equal(8443, settings.ListenPort);
            Assert.Equal(4243, settings.RestListenPort);
            Assert.True(_proxy.Resolve<IVirtualProxyRepository>().ContainsPrefix("vp1"));
        }

        [Fact]
        public void TicketsAreIssuedForTheDefaultAndANamedVirtualProxy()
        {
            var ticket = JObject.Parse(Call("POST", QpsApi + "/ticket", "{\"UserDirectory\":\"DIR\",\"UserId\":\"anna\"}").Body);
            Assert.Equal("anna", (string)ticket["UserId"]);
            Assert.False(string.IsNullOrEmpty((string)ticket["Ticket"]));
            Assert.Equal(200, Call("POST", QpsApi + "/vp1/ticket", "{\"UserDirectory\":\"DIR\",\"UserId\":\"anna\"}").Status);
            Assert.Equal(404, Call("POST", QpsApi + "/nosuchprefix/ticket", "{\"UserDirectory\":\"DIR\",\"UserId\":\"anna\"}").Status);
            Assert.Equal(400, Call("POST", QpsApi + "/ticket", "{\"UserDirectory\":\"DIR\"}").Status);
        }

        [Fact]
        public void SessionsAreAddedReadAndDeleted()
        {
            var id = Guid.NewGuid().ToString();
            var added = JObject.Parse(Call("POST", QpsApi + "/session", "{\"UserDirectory\":\"DIR\",\"UserId\":\"bo\",\"SessionId\":\"" + id + "\"}").Body);
            Assert.True((bool)added["NewUser"]);
            Assert.Equal("bo", (string)JObject.Parse(Call("GET", QpsApi + "/session/" + id).Body)["UserId"]);
            Assert.Contains(id, Call("GET", QpsApi + "/session").Body);
            Assert.True((bool)JObject.Parse(Call("DELETE", QpsApi + "/session/" + id).Body)["LastSessionForUser"]);
            Assert.Equal(404, Call("GET", QpsApi + "/session/" + id).Status);
        }

        [Fact]
        public void AVirtualProxyKeepsItsOwnUsers()
        {
            var id = Guid.NewGuid().ToString();
            Call("POST", QpsApi + "/vp1/session", "{\"UserDirectory\":\"DIR\",\"UserId\":\"cy\",\"SessionId\":\"" + id + "\"}");
            Assert.Equal("[]", Call("GET", QpsApi + "/user/DIR/cy").Body);
            Assert.Contains(id, Call("GET", QpsApi + "/vp1/user/DIR/cy").Body);
            Assert.Contains(id, Call("DELETE", QpsApi + "/vp1/user/DIR/cy").Body);
            Assert.Equal("[]", Call("GET", QpsApi + "/vp1/user/DIR/cy").Body);
        }

        [Fact]
        public void HealthAndAboutDescribeTheRunningService()
        {
            Assert.True((bool)JObject.Parse(JToken.Parse(Call("GET", QpsApi + "/health").Body).ToString())["running"]);
            var about = JObject.Parse(Call("GET", QpsApi + "/about").Body);
            Assert.Equal(4243, (int)about["restListenPort"]);
            Assert.Contains("/qps/ticket", Call("GET", QpsApi + "/about/openapi/main").Body);
        }

        [Fact]
        public void RepositoryNotificationsAndModuleErrorsAreTakenIn()
        {
            Assert.Equal(204, Call("POST", QpsApi + "/notified", "[{\"ChangeType\":2,\"ObjectType\":\"MimeType\",\"ObjectID\":\"b0000000-0000-4000-8000-000000000021\"}]").Status);
            Assert.Equal(204, Call("POST", QpsApi + "/error", "{\"UserDirectory\":\"DIR\",\"UserId\":\"anna\",\"Message\":\"module failed\"}").Status);
        }

        [Fact]
        public void AfterSettingsUpdatesOneChangeIsNotifiedOnce()
        {
            const string repository = "https://localhost:4242/qrs";
            var settings = _proxy.Resolve<IProxyConfiguration>();
            var notified = new ConcurrentQueue<Guid>();
            EventHandler<NotificationEventArgs> taken = (sender, e) => notified.Enqueue(e.ChangeInfo.ObjectID);
            _proxy.Resolve<IQrsNotifier>().NotificationEvent += taken;
            try
            {
                var proxyService = JObject.Parse(Call("GET", repository + "/proxyservice/local").Body);
                foreach (var level in new[] { LogVerbosityServiceEnum.Warning, LogVerbosityServiceEnum.Info })
                {
                    proxyService["settings"]["logVerbosity"]["logVerbosityAudit"] = (int)level;
                    Assert.Equal(200, Call("PUT", repository + "/proxyservice/" + proxyService["id"], proxyService.ToString()).Status);
                    WaitFor(() => settings.ProxySettings.ProxyService.Settings.LogVerbosity.LogVerbosityAudit == level, "The settings update was not applied");
                }

                // The repository notifies in order: once the mime type change is in, so is every notification of the updates.
                var mimeType = Call("GET", repository + "/mimetype/b0000000-0000-4000-8000-000000000023").Body;
                Assert.Equal(200, Call("PUT", repository + "/mimetype/b0000000-0000-4000-8000-000000000023", mimeType).Status);
                WaitFor(() => notified.Contains(Guid.Parse("b0000000-0000-4000-8000-000000000023")), "The mime type change was not notified");
                Assert.Equal(2, notified.Count(id => id == Guid.Parse((string)proxyService["id"])));
            }
            finally
            {
                _proxy.Resolve<IQrsNotifier>().NotificationEvent -= taken;
            }
        }

        [Fact]
        public void TraceFacilitiesAreSwitchedThroughInternalManagement()
        {
            Assert.Equal(204, Call("POST", QpsApi + "/internal/management/trace/activate?facility=WebSocketPing").Status);
            Assert.Equal("true", Call("GET", QpsApi + "/internal/management/trace?facility=WebSocketPing").Body);
            Call("POST", QpsApi + "/internal/management/trace/deactivate?facility=WebSocketPing");
            Assert.Equal("false", Call("GET", QpsApi + "/internal/management/trace?facility=WebSocketPing").Body);
            Assert.Equal(400, Call("POST", QpsApi + "/internal/management/trace/activate?facility=Nothing").Status);
        }

        [Fact]
        public void ATicketOnTheListenPortOpensASessionButNoLicenceIsGranted()
        {
            var ticket = (string)JObject.Parse(Call("POST", QpsApi + "/ticket", "{\"UserDirectory\":\"DIR\",\"UserId\":\"dan\"}").Body)["Ticket"];
            var (status, page) = Call("GET", "https://localhost:8443/hub/?garvovexTicket=" + ticket);
            var cookie = LastSetCookie.Split(';')[0];
            Assert.Equal(403, status);
            Assert.Contains("access request failed", page);
            Assert.Contains("\"dan\"", Call("GET", QpsApi + "/user/DIR/dan").Body);

            // The session cookie reaches the personal API on the same port.
            Assert.Equal("{\"userDirectory\":\"DIR\",\"userId\":\"dan\"}", Call("GET", "https://localhost:8443/qps/user", cookie: cookie).Body);
        }

        [Fact]
        public void AVirtualProxyAddedInTheRepositoryIsServedAfterItsNotification()
        {
            const string repository = "https://localhost:4242/qrs";
            var virtualProxy = JObject.Parse(Call("GET", repository + "/virtualproxyconfig/b0000000-0000-4000-8000-000000000012").Body);
            virtualProxy["id"] = "b0000000-0000-4000-8000-0000000000a3";
            virtualProxy["prefix"] = "vp3";
            virtualProxy["sessionCookieHeaderName"] = "X-Garvovex-Session-vp3";
            Assert.Equal(201, Call("POST", repository + "/virtualproxyconfig", virtualProxy.ToString()).Status);
            var proxyService = JObject.Parse(Call("GET", repository + "/proxyservice/local").Body);
            ((JArray)proxyService["settings"]["virtualProxies"]).Add(new JObject { ["id"] = "b0000000-0000-4000-8000-0000000000a3" });
            Assert.Equal(200, Call("PUT", repository + "/proxyservice/" + proxyService["id"], proxyService.ToString()).Status);

            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!Answers(QpsApi + "/vp3/session") && watch.Elapsed < TimeSpan.FromSeconds(30)) System.Threading.Thread.Sleep(500);
            Assert.Equal("[]", Call("GET", QpsApi + "/vp3/session").Body);
        }

        /// <summary>The proxy restarts its listeners on new settings: until then a call may find no one.</summary>
        private static bool Answers(string uri)
        {
            try
            {
                return Call("GET", uri).Status == 200;
            }
            catch (System.Net.WebException)
            {
                return false;
            }
        }
    }
}
