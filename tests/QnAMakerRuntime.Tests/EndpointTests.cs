/*
 * Tests of the runtime's endpoint routes: health, endpoint keys, authorization, endpoint settings,
 * app config, error bodies, logData and the managed certificate. Clients come from the shared
 * RuntimeFactory: Client() carries the current primary key, Client(null) sends no key, and
 * Client(key) sends the key given. Tests that change shared state (the keys or active learning)
 * set it back before they end, the key test inside finally.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QnAMakerRuntime.Tests
{
    /// <summary>
    /// The endpoint jobs of the single-tenant runtime: health, keys, settings, app config, errors,
    /// log data and the managed certificate.
    /// </summary>
    public class EndpointTests
    {
        private readonly RuntimeFactory factory = RuntimeFactory.Instance;

        [Theory]
        [InlineData("healthstatus")]
        [InlineData("corehealthstatus")]
        public async Task HealthReportsStartedServices(string route)
        {
            // The health routes answer without an Authorization header.
            var response = await this.factory.Client(null).GetAsync(route);
            var status = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // A start without errors reports initException as an empty string, not null.
            Assert.Equal(string.Empty, (string)status["initException"]);
            Assert.Equal("5.53.0", (string)status["runtimeVersion"]);
            // The process id equals the test's own, so the runtime runs inside the test process.
            Assert.Equal(System.Environment.ProcessId, (int)status["processId"]);
            Assert.False(string.IsNullOrEmpty((string)status["startupTime"]));
        }

        [Fact]
        public async Task EndpointKeysComeFromTheKeyFile()
        {
            var response = await this.factory.Client().GetAsync("endpointkeys");
            var keys = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(RuntimeFactory.PrimaryKey, (string)keys["primaryEndpointKey"]);
            Assert.Equal(RuntimeFactory.SecondaryKey, (string)keys["secondaryEndpointKey"]);
            Assert.Equal("5.53.0", (string)keys["installedVersion"]);
            Assert.NotNull(keys["language"]);
            // The keys are also written under PrivateConfigFilesPath, in
            // EndpointKeys/EndpointKeys.xml.
            Assert.True(File.Exists(Path.Combine(RuntimeFactory.Settings["PrivateConfigFilesPath"], "EndpointKeys", "EndpointKeys.xml")));
        }

        [Theory]
        [InlineData(null, HttpStatusCode.Unauthorized)]
        [InlineData("EndpointKey wrong-key", HttpStatusCode.Unauthorized)]
        [InlineData("endpointkey " + RuntimeFactory.SecondaryKey, HttpStatusCode.OK)]
        [InlineData(RuntimeFactory.PrimaryKey, HttpStatusCode.OK)]
        public async Task AuthorizationHeaderIsChecked(string header, HttpStatusCode expected)
        {
            var client = this.factory.Client(null);
            if (header != null)
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", header);
            }

            var response = await client.GetAsync("endpointsettings");

            Assert.Equal(expected, response.StatusCode);
            if (expected == HttpStatusCode.Unauthorized)
            {
                // A 401 carries an error body with the code Unauthorized.
                Assert.Equal("Unauthorized", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["error"]["code"]);
            }
        }

        [Fact]
        public async Task RotatedKeysReplaceTheOldOnes()
        {
            var rotated = new { primaryEndpointKey = "rotated-primary", secondaryEndpointKey = "rotated-secondary" };
            var original = new { primaryEndpointKey = RuntimeFactory.PrimaryKey, secondaryEndpointKey = RuntimeFactory.SecondaryKey };
            try
            {
                // PUT replaces both keys, so right after it the default client's old primary key
                // is refused.
                Assert.Equal(HttpStatusCode.OK, (await this.factory.Client().PutAsync("endpointkeys", RuntimeFactory.Json(rotated))).StatusCode);

                Assert.Equal(HttpStatusCode.Unauthorized, (await this.factory.Client().GetAsync("endpointkeys")).StatusCode);
                // The new secondary key is enough to read the keys.
                var keys = JObject.Parse(await this.factory.Client("rotated-secondary").GetStringAsync("endpointkeys"));
                Assert.Equal("rotated-primary", (string)keys["primaryEndpointKey"]);

                var empty = new { primaryEndpointKey = string.Empty, secondaryEndpointKey = "x" };
                // An empty primary key is refused with BadArgument, and the keys stay as they
                // were; the finally block relies on rotated-primary still working.
                var response = await this.factory.Client("rotated-primary").PutAsync("endpointkeys", RuntimeFactory.Json(empty));
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal("BadArgument", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["error"]["code"]);
            }
            finally
            {
                // Runs even when an assert fails, so the other tests keep working keys.
                await this.factory.Client("rotated-primary").PutAsync("endpointkeys", RuntimeFactory.Json(original));
            }
        }

        [Fact]
        public async Task EndpointSettingsAreStoredAndKeptOverARestart()
        {
            var patch = new { activeLearning = new { enable = true } };
            Assert.Equal(HttpStatusCode.OK, (await this.factory.Client().PatchAsync("endpointsettings", RuntimeFactory.Json(patch))).StatusCode);

            var settings = JObject.Parse(await this.factory.Client().GetStringAsync("endpointsettings"));
            Assert.True((bool)settings["activeLearning"]["enable"]);

            // The patch is also written to EndpointSettings.json under ConfigFilesPath, which is
            // what keeps it over a restart.
            var stored = JObject.Parse(File.ReadAllText(Path.Combine(RuntimeFactory.Settings["ConfigFilesPath"], "EndpointSettings.json")));
            Assert.True((bool)stored["activeLearning"]["enable"]);

            // Turning active learning off again leaves the shared runtime as the other tests
            // expect it.
            await this.factory.Client().PatchAsync("endpointsettings", RuntimeFactory.Json(new { activeLearning = new { enable = false } }));
        }

        [Theory]
        [InlineData("appconfig")]
        [InlineData("endpointappconfig")]
        public async Task AppConfigShowsTheStartSettings(string route)
        {
            // Both routes return the same start settings, keyed by setting name.
            var config = JObject.Parse(await this.factory.Client().GetStringAsync(route));

            Assert.Equal(RuntimeFactory.Settings["ConfigFilesPath"], (string)config["ConfigFilesPath"]);
            Assert.Equal("No good match found in KB.", (string)config["DefaultAnswer"]);
        }

        [Fact]
        public async Task NullBodyIsABadArgument()
        {
            // A null body is refused with BadArgument, and the message names the endpointSettings
            // parameter.
            var response = await this.factory.Client().PatchAsync("endpointsettings", RuntimeFactory.Json(null));
            var error = JObject.Parse(await response.Content.ReadAsStringAsync())["error"];

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("BadArgument", (string)error["code"]);
            Assert.Contains("endpointSettings", (string)error["message"]);
        }

        [Fact]
        public async Task LogDataReachesTheTelemetryClient()
        {
            var response = await this.factory.Client(null).PostAsync("logData", RuntimeFactory.Json(new { marker = "log-data-test" }));

            Assert.Equal("Logged", await response.Content.ReadAsStringAsync());
            // The runtime adds to Events on its own threads, so the list is locked while it is
            // read.
            lock (this.factory.Telemetry.Events)
            {
                // The fields of the logged body become properties of an AzureMonitorTrace event.
                Assert.Contains(this.factory.Telemetry.Events, e => e.Name == "AzureMonitorTrace" && e.Properties["marker"] == "log-data-test");
            }
        }

        [Fact]
        public async Task ManagedCertificateComesFromTheKeyVault()
        {
            // The secret value comes back as plain text, not as JSON.
            var secret = await this.factory.Client().GetStringAsync("getManagedCert/TestCertificate");

            Assert.Equal("certificate-value", secret);
            // Both the certificate route and getLinkedAzureSearchKey refuse a request without a
            // key.
            Assert.Equal(HttpStatusCode.Unauthorized, (await this.factory.Client(null).GetAsync("getManagedCert/TestCertificate")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await this.factory.Client(null).PostAsync("getLinkedAzureSearchKey", RuntimeFactory.Json(new { csId = "cs1" }))).StatusCode);
        }
    }
}
