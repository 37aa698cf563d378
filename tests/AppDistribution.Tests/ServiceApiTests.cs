using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppDistribution.Tests
{
    [Collection("service")]
    public class ServiceApiTests
    {
        private readonly ServiceFixture _service;

        public ServiceApiTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task Health_AnswersOnlyWithMatchingXrfKey()
        {
            using (var ok = await _service.Client.SendAsync(_service.Request(HttpMethod.Get, "health")))
            using (var missing = await _service.Client.GetAsync("health"))
            using (var mismatch = await _service.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "health?xrfkey=abcdefghijklmnop") { Headers = { { "X-Garvovex-XrfKey", "ponmlkjihgfedcba" } } }))
            {
                Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, mismatch.StatusCode);
            }
        }

        [Fact]
        public async Task Swagger_DescribesTheVersionedApi()
        {
            using (var response = await _service.Client.SendAsync(_service.Request(HttpMethod.Get, "swagger/v1/swagger.json")))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                var paths = (JObject)JObject.Parse(await response.Content.ReadAsStringAsync())["paths"];
                Assert.Contains("/v{version}/AppDistributionStatus/table", paths.Properties().Select(p => p.Name));
                Assert.Contains("/v{version}/AppDistributionStatus/{id}", paths.Properties().Select(p => p.Name));
            }
        }

        [Fact]
        public async Task Table_ReturnsStoredRowsFilteredSortedPagedAndAuthorized()
        {
            var tag = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var apps = new Guid[4];
            for (var i = 0; i < 4; i++)
            {
                apps[i] = Guid.NewGuid();
                await _service.StatusManager.Initialize(apps[i], Guid.NewGuid(), $"{tag}-app{i + 1}", $"{tag}-dep{i + 1}");
            }
            // The repository's rules let the caller read every app but the second one.
            await _service.AllowRead(apps[0], apps[2], apps[3]);
            await _service.StatusManager.Initialize(Guid.NewGuid(), Guid.NewGuid(), "other-app", $"{tag}-dep9");

            var body = "{\"columns\":[{\"name\":\"App\",\"definition\":\"sourceAppName\"},{\"name\":\"Deployment\",\"definition\":\"deploymentName\"},{\"name\":\"Unknown\",\"definition\":\"nothing\"}]}";
            // Descending by deployment: dep4, dep3, dep2, dep1; skip 1, take 2: dep3, dep2; dep2's app is not readable.
            var path = $"v1/AppDistributionStatus/table?filter={Uri.EscapeDataString($"sourceAppName sw '{tag}'")}&sortColumn=deploymentName&orderAscending=false&skip=1&take=2";
            using (var response = await _service.Client.SendAsync(_service.Request(HttpMethod.Post, path, body)))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                var table = JObject.Parse(await response.Content.ReadAsStringAsync());
                Assert.Equal(new[] { "App", "Deployment" }, table["columnNames"].Select(c => (string)c));
                var rows = table["rows"].Select(r => r.Select(c => (string)c).ToArray()).ToArray();
                Assert.Single(rows);
                Assert.Equal(new[] { $"{tag}-app3", $"{tag}-dep3" }, rows[0]);
            }
        }

        [Fact]
        public async Task Table_WithUnparsableFilterOrColumn_AnswersBadRequest()
        {
            var body = "{\"columns\":[{\"name\":\"Id\",\"definition\":\"id\"}]}";
            using (var badOperator = await _service.Client.SendAsync(_service.Request(HttpMethod.Post, "v1/AppDistributionStatus/table?filter=" + Uri.EscapeDataString("sourceAppName xx 'a'"), body)))
            using (var unquoted = await _service.Client.SendAsync(_service.Request(HttpMethod.Post, "v1/AppDistributionStatus/table?filter=" + Uri.EscapeDataString("sourceAppName eq a"), body)))
            {
                Assert.Equal(HttpStatusCode.BadRequest, badOperator.StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, unquoted.StatusCode);
            }
        }

        [Fact]
        public async Task Table_FiltersANullableDateByValue()
        {
            var tag = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var app = Guid.NewGuid();
            var deployment = Guid.NewGuid();
            // The second sync updates the row, which stamps its modification date.
            await _service.StatusManager.Initialize(app, deployment, $"{tag}-app", $"{tag}-dep");
            await _service.StatusManager.Initialize(app, deployment, $"{tag}-app", $"{tag}-dep");
            await _service.AllowRead(app);

            var body = "{\"columns\":[{\"name\":\"App\",\"definition\":\"sourceAppName\"}]}";
            var filter = Uri.EscapeDataString($"sourceAppName sw '{tag}' and modifiedDate gt '2000-01-01'");
            using (var response = await _service.Client.SendAsync(_service.Request(HttpMethod.Post, "v1/AppDistributionStatus/table?filter=" + filter, body)))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                var rows = JObject.Parse(await response.Content.ReadAsStringAsync())["rows"];
                Assert.Equal($"{tag}-app", (string)Assert.Single(rows)[0]);
            }
        }

        [Fact]
        public async Task Table_WithAFailingColumnList_AnswersServerError()
        {
            var body = "{\"columns\":[{\"name\":\"A\",\"definition\":\"id\"},{\"name\":\"B\",\"definition\":\"id\"}]}";
            using (var response = await _service.Client.SendAsync(_service.Request(HttpMethod.Post, "v1/AppDistributionStatus/table", body)))
            {
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            }
        }

        [Fact]
        public async Task GetById_ReturnsReadableRowElseNotFound()
        {
            var readableApp = Guid.NewGuid();
            await _service.AllowRead(readableApp);
            var readable = await _service.StatusManager.Initialize(readableApp, Guid.NewGuid(), "readable-app", "dep");
            var hidden = await _service.StatusManager.Initialize(Guid.NewGuid(), Guid.NewGuid(), "hidden-app", "dep");

            using (var found = await _service.Client.SendAsync(_service.Request(HttpMethod.Get, $"v1/AppDistributionStatus/{readable}")))
            using (var notReadable = await _service.Client.SendAsync(_service.Request(HttpMethod.Get, $"v1/AppDistributionStatus/{hidden}")))
            using (var absent = await _service.Client.SendAsync(_service.Request(HttpMethod.Get, $"v1/AppDistributionStatus/{Guid.NewGuid()}")))
            {
                Assert.Equal(HttpStatusCode.OK, found.StatusCode);
                var status = JObject.Parse(await found.Content.ReadAsStringAsync());
                Assert.Equal("readable-app", (string)status["sourceAppName"]);
                Assert.Equal(readableApp, (Guid)status["sourceAppId"]);
                Assert.Equal(HttpStatusCode.NotFound, notReadable.StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, absent.StatusCode);
            }
        }
    }
}
