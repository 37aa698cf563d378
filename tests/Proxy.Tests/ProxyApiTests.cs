using System;
using Newtonsoft.Json.Linq;
using Proxy.Core;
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
            Assert.True(QPSMain.IsRunning);
            var settings = _proxy.Resolve<IProxyConfiguration>().ProxySettings.ProxyService.Settings;
            Assert.Equal(8443, settings.ListenPort);
            Assert.Equal(4243, settings.RestListenPort);
            Assert.True(_proxy.Resolve<IVirtualProxyRepository>().ContainsPrefix("vp1"));
        }

        [Fact]
        public void TicketsAreIssuedForTheDefaultAndANamedVirtualProxy()
        {
            var ticket = JObject.Parse(Call("POST", ProxyFixture.Api + "/ticket", "{\"UserDirectory\":\"DIR\",\"UserId\":\"anna\"}").Body);
            Assert.Equal("anna", (string)ticket["UserId"]);
            Assert.False(string.IsNullOrEmpty((string)ticket["Ticket"]));
            Assert.Equal(200, Call("POST", ProxyFixture.Api + "/vp1/ticket", "{\"UserDirectory\":\"DIR\",\"UserId\":\"anna\"}").Status);
            Assert.Equal(404, Call("POST", ProxyFixture.Api + "/nosuchprefix/ticket", "{\"UserDirectory\":\"DIR\",\"UserId\":\"anna\"}").Status);
            Assert.Equal(400, Call("POST", ProxyFixture.Api + "/ticket", "{\"UserDirectory\":\"DIR\"}").Status);
        }

        [Fact]
        public void SessionsAreAddedReadAndDeleted()
        {
            var id = Guid.NewGuid().ToString();
            var added = JObject.Parse(Call("POST", ProxyFixture.Api + "/session", "{\"UserDirectory\":\"DIR\",\"UserId\":\"bo\",\"SessionId\":\"" + id + "\"}").Body);
            Assert.True((bool)added["NewUser"]);
            Assert.Equal("bo", (string)JObject.Parse(Call("GET", ProxyFixture.Api + "/session/" + id).Body)["UserId"]);
            Assert.Contains(id, Call("GET", ProxyFixture.Api + "/session").Body);
            Assert.True((bool)JObject.Parse(Call("DELETE", ProxyFixture.Api + "/session/" + id).Body)["LastSessionForUser"]);
            Assert.Equal(404, Call("GET", ProxyFixture.Api + "/session/" + id).Status);
        }

        [Fact]
        public void AVirtualProxyKeepsItsOwnUsers()
        {
            var id = Guid.NewGuid().ToString();
            Call("POST", ProxyFixture.Api + "/vp1/session", "{\"UserDirectory\":\"DIR\",\"UserId\":\"cy\",\"SessionId\":\"" + id + "\"}");
            Assert.Equal("[]", Call("GET", ProxyFixture.Api + "/user/DIR/cy").Body);
            Assert.Contains(id, Call("GET", ProxyFixture.Api + "/vp1/user/DIR/cy").Body);
            Assert.Contains(id, Call("DELETE", ProxyFixture.Api + "/vp1/user/DIR/cy").Body);
            Assert.Equal("[]", Call("GET", ProxyFixture.Api + "/vp1/user/DIR/cy").Body);
        }

        [Fact]
        public void HealthAndAboutDescribeTheRunningService()
        {
            Assert.True((bool)JObject.Parse(JToken.Parse(Call("GET", ProxyFixture.Api + "/health").Body).ToString())["running"]);
            var about = JObject.Parse(Call("GET", ProxyFixture.Api + "/about").Body);
            Assert.Equal(4243, (int)about["restListenPort"]);
            Assert.Contains("/qps/ticket", Call("GET", ProxyFixture.Api + "/about/openapi/main").Body);
        }

        [Fact]
        public void RepositoryNotificationsAndModuleErrorsAreTakenIn()
        {
            Assert.Equal(204, Call("POST", ProxyFixture.Api + "/notified", "[{\"ChangeType\":2,\"ObjectType\":\"MimeType\",\"ObjectID\":\"b0000000-0000-4000-8000-000000000021\"}]").Status);
            Assert.Equal(204, Call("POST", ProxyFixture.Api + "/error", "{\"UserDirectory\":\"DIR\",\"UserId\":\"anna\",\"Message\":\"module failed\"}").Status);
        }

        [Fact]
        public void TraceFacilitiesAreSwitchedThroughInternalManagement()
        {
            Assert.Equal(204, Call("POST", ProxyFixture.Api + "/internal/management/trace/activate?facility=WebSocketPing").Status);
            Assert.Equal("true", Call("GET", ProxyFixture.Api + "/internal/management/trace?facility=WebSocketPing").Body);
            Call("POST", ProxyFixture.Api + "/internal/management/trace/deactivate?facility=WebSocketPing");
            Assert.Equal("false", Call("GET", ProxyFixture.Api + "/internal/management/trace?facility=WebSocketPing").Body);
            Assert.Equal(400, Call("POST", ProxyFixture.Api + "/internal/management/trace/activate?facility=Nothing").Status);
        }
    }
}
