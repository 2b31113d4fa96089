using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.QnAMaker.Common.Interfaces;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QnAMakerRuntime.Tests
{
    /// <summary>
    /// The runtime in single-tenant mode on the test host, with its folders under a new temporary
    /// folder, a telemetry client that records what it is given and its config refresh served by
    /// the config service stand-in. One per test process: the runtime keeps process-wide state.
    /// </summary>
    public class RuntimeFactory : WebApplicationFactory<QnAMakerRuntimeWebApiCore.Program>
    {
        public const string PrimaryKey = "test-primary-key";
        public const string SecondaryKey = "test-secondary-key";

        public static readonly string DataPath = Path.Combine(Path.GetTempPath(), "qnaruntime-tests-" + Guid.NewGuid().ToString("N"));

        public static readonly string ConfigServiceUrl = StartConfigService();

        public static readonly Dictionary<string, string> Settings = new Dictionary<string, string>
        {
            ["PrimaryEndpointKey"] = PrimaryKey,
            ["SecondaryEndpointKey"] = SecondaryKey,
            ["ConfigFilesPath"] = Path.Combine(DataPath, "config"),
            ["ConfigFilesPathOld"] = Path.Combine(DataPath, "old"),
            ["PrivateConfigFilesPath"] = Path.Combine(DataPath, "private"),
            ["KeyVaultSecrets:TestCertificate"] = "certificate-value",
            ["AzureSearchName"] = "test-search",
            ["AzureSearchMaxIndexes"] = "8",
            ["IsRefreshRuntimeConfigEnabled"] = "true",
            ["RefreshConfigUrl"] = ConfigServiceUrl + "/runtimeconfig",
        };

        public static readonly RuntimeFactory Instance = new RuntimeFactory();

        public RecordingTelemetryClient Telemetry { get; } = new RecordingTelemetryClient();

        public HttpClient Client(string key = PrimaryKey)
        {
            var client = this.CreateClient();
            if (key != null)
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "EndpointKey " + key);
            }

            return client;
        }

        public static StringContent Json(object body) => new StringContent(body == null ? string.Empty : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs the stand-in program in this process on a free port, serving RuntimeConfig.json and
        /// the sign-in and admin key routes.
        /// </summary>
        private static string StartConfigService()
        {
            var url = "http://127.0.0.1:" + FreePort();
            var configFile = Path.Combine(DataPath, "RuntimeConfig.json");
            Directory.CreateDirectory(DataPath);
            File.WriteAllText(configFile, "{\"cleanupStaleData\":true,\"rankerVersion\":\"V-test\"}");
            var args = new[] { "--urls", url, "--RuntimeConfigFile", configFile, "--ClientSecret", "mi-secret", "--AdminKeys:testsearch", "linked-admin-key" };
            Task.Run(() => Assembly.Load("ServiceStandIn").EntryPoint.Invoke(null, new object[] { args }));
            using var client = new HttpClient();
            for (var i = 0; i < 100 && !client.PostAsync(url + "/runtimeconfig", null).ContinueWith(t => t.IsCompletedSuccessfully).Result; i++)
            {
                Thread.Sleep(100);
            }

            return url;
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration((context, config) => config.AddInMemoryCollection(Settings));
            builder.ConfigureTestServices(services => services.AddSingleton<ITelemetryClient>(this.Telemetry));
        }
    }

    public class RecordingTelemetryClient : ITelemetryClient
    {
        public List<(string Name, IDictionary<string, string> Properties)> Events { get; } = new List<(string, IDictionary<string, string>)>();

        public void TrackEvent(string eventName, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = "", [CallerFilePath] string filePath = "")
        {
            lock (this.Events)
            {
                this.Events.Add((eventName, properties));
            }
        }

        public void TrackError(string message, IDictionary<string, string> properties = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = "", [CallerFilePath] string filePath = "")
        {
        }

        public void TrackException(Exception exception, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = "", [CallerFilePath] string filePath = "")
        {
        }

        public void TrackInfo(string message, IDictionary<string, string> properties = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = "", [CallerFilePath] string filePath = "")
        {
        }

        public void TrackWarning(string message, IDictionary<string, string> properties = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = "", [CallerFilePath] string filePath = "")
        {
        }

        public void TrackMetric(string name, double value, IDictionary<string, string> properties = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = "", [CallerFilePath] string filePath = "")
        {
        }

        public void TrackRequestMetric(double value, string operationName, string status)
        {
        }
    }
}
