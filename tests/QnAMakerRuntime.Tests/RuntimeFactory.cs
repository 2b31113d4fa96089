/*
 * Hosts the runtime program in memory through WebApplicationFactory, shared by all tests through
 * Instance. Its folders sit under a temporary folder, its settings come from an in-memory
 * collection, and a recording telemetry client replaces its own. Static initialization also starts
 * a config service from the ServiceStandIn assembly in this process on a free port, plus an
 * HttpListener on the port given as RuntimePort. The static fields must stay in their textual
 * order: the config service writes under DataPath, Settings reads both URLs and ports, and
 * Instance comes last. ConfigRequestRecorder is named as this assembly's hosting startup and
 * passed to the config service, where it queues each non-empty config request body. Parallel test
 * runs are turned off because all of this state is shared.
 */
using System;
using System.Collections.Concurrent;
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
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.QnAMaker.Common.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: HostingStartup(typeof(QnAMakerRuntime.Tests.ConfigRequestRecorder))]

namespace QnAMakerRuntime.Tests
{
    /// <summary>
    /// The runtime in single-tenant mode on the test host, with its folders under a new temporary
    /// folder, a telemetry client that records what it is given, its config refresh served by
    /// the config service stand-in and its keep-alive calls taken by a local listener. One per
    /// test process: the runtime keeps process-wide state.
    /// </summary>
    public class RuntimeFactory : WebApplicationFactory<QnAMakerRuntimeWebApiCore.Program>
    {
        /// <summary>
        /// Settings installs these as the runtime's endpoint keys; Client sends the primary unless
        /// told otherwise.
        /// </summary>
        public const string PrimaryKey = "test-primary-key";
        public const string SecondaryKey = "test-secondary-key";

        /// <summary>
        /// The GUID's "N" format is 32 hex digits with no hyphens, giving each test process its own
        /// folder.
        /// </summary>
        public static readonly string DataPath = Path.Combine(Path.GetTempPath(), "qnaruntime-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Needs DataPath already set, because StartConfigService writes RuntimeConfig.json under
        /// it.
        /// </summary>
        public static readonly string ConfigServiceUrl = StartConfigService();

        /// <summary>
        /// Listens on the runtime's RuntimePort; each call waits there until a test takes it.
        /// </summary>
        public static readonly HttpListener KeepAliveListener = new HttpListener();

        /// <summary>
        /// Must follow KeepAliveListener, which it configures and starts, and precede Settings,
        /// which reads it as RuntimePort.
        /// </summary>
        public static readonly string KeepAlivePort = StartKeepAliveListener();

        /// <summary>
        /// Added to the runtime's configuration in ConfigureWebHost; RefreshConfigUrl points at the
        /// config service's /runtimeconfig route.
        /// </summary>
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
            ["RuntimePort"] = KeepAlivePort,
            ["RuntimeNameForCallback"] = "test-runtime",
            ["IsRefreshRuntimeConfigEnabled"] = "true",
            ["RefreshConfigUrl"] = ConfigServiceUrl + "/runtimeconfig",
        };

        public static readonly RuntimeFactory Instance = new RuntimeFactory();

        /// <summary>
        /// Registered as the runtime's ITelemetryClient, so tests inspect Events to see what the
        /// runtime tracked.
        /// </summary>
        public RecordingTelemetryClient Telemetry { get; } = new RecordingTelemetryClient();

        public HttpClient Client(string key = PrimaryKey)
        {
            var client = this.CreateClient();
            // A null key sends no Authorization header, for requests that must be refused.
            if (key != null)
            {
                // TryAddWithoutValidation skips header parsing, so the custom "EndpointKey <key>"
                // scheme is sent as written.
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "EndpointKey " + key);
            }

            return client;
        }

        /// <summary>
        /// A null body still sends an application/json request, with empty content.
        /// </summary>
        public static StringContent Json(object body) => new StringContent(body == null ? string.Empty : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back before the listener is
            // stopped.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs the stand-in program in this process on a free port, serving RuntimeConfig.json and
        /// the sign-in and admin key routes; the recorder below keeps the config requests it receives.
        /// </summary>
        private static string StartConfigService()
        {
            var url = "http://127.0.0.1:" + FreePort();
            var configFile = Path.Combine(DataPath, "RuntimeConfig.json");
            Directory.CreateDirectory(DataPath);
            // The file is written before the service starts, so its first config response already
            // has these values.
            File.WriteAllText(configFile, "{\"cleanupStaleData\":true,\"rankerVersion\":\"V-test\",\"azureCandidatesToFetch\":5}");
            // Passing this assembly's name as hostingStartupAssemblies loads ConfigRequestRecorder
            // into the config service.
            var args = new[] { "--urls", url, "--RuntimeConfigFile", configFile, "--ClientSecret", "mi-secret", "--AdminKeys:testsearch", "linked-admin-key", "--hostingStartupAssemblies", typeof(ConfigRequestRecorder).Assembly.GetName().Name };
            // Runs the entry point on a pool thread, so this method can go on to poll the service.
            Task.Run(() => Assembly.Load("ServiceStandIn").EntryPoint.Invoke(null, new object[] { args }));
            using var client = new HttpClient();
            // Polls up to 100 times, 100 ms apart, about 10 seconds in all. A refused connection
            // faults the task and counts as not ready, while any HTTP response ends the loop.
            // These probes have empty bodies, so the recorder does not queue them. The URL is
            // returned even if no try succeeds.
            for (var i = 0; i < 100 && !client.PostAsync(url + "/runtimeconfig", null).ContinueWith(t => t.IsCompletedSuccessfully).Result; i++)
            {
                Thread.Sleep(100);
            }

            return url;
        }

        private static string StartKeepAliveListener()
        {
            var port = FreePort().ToString();
            // HttpListener prefixes must end with a slash.
            KeepAliveListener.Prefixes.Add($"http://localhost:{port}/");
            KeepAliveListener.Start();
            return port;
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration((context, config) => config.AddInMemoryCollection(Settings));
            // ConfigureTestServices runs after the program's own registrations, so this singleton
            // is the ITelemetryClient the runtime resolves.
            builder.ConfigureTestServices(services => services.AddSingleton<ITelemetryClient>(this.Telemetry));
        }
    }

    /// <summary>
    /// Only TrackEvent and TrackInfo record anything; TrackInfo stores its message as the event
    /// name, and the other methods discard their input.
    /// </summary>
    public class RecordingTelemetryClient : ITelemetryClient
    {
        public List<(string Name, IDictionary<string, string> Properties)> Events { get; } = new List<(string, IDictionary<string, string>)>();

        public void TrackEvent(string eventName, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = "", [CallerFilePath] string filePath = "")
        {
            // The runtime can track from several requests at once, and List is not thread-safe.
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
            this.TrackEvent(message, properties);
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

    /// <summary>
    /// Loaded into the config service stand-in through its hostingStartupAssemblies setting: keeps
    /// each config request body that the stand-in receives.
    /// </summary>
    public class ConfigRequestRecorder : IHostingStartup, IStartupFilter
    {
        /// <summary>
        /// A concurrent queue, because the config service enqueues on its own threads while tests
        /// read.
        /// </summary>
        public static ConcurrentQueue<JObject> Requests { get; } = new ConcurrentQueue<JObject>();

        /// <summary>
        /// Registers this object as a startup filter, so its Configure(next) wraps the config
        /// service's pipeline.
        /// </summary>
        public void Configure(IWebHostBuilder builder) => builder.ConfigureServices(services => services.AddSingleton<IStartupFilter>(this));

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // Added before next(app), so this middleware runs ahead of the service's own handlers.
            app.Use(async (context, nextStep) =>
            {
                // Only /runtimeconfig bodies are read; other paths yield an empty string and are
                // not queued.
                var body = context.Request.Path == "/runtimeconfig" ? await new StreamReader(context.Request.Body).ReadToEndAsync() : string.Empty;
                if (body.Length > 0)
                {
                    // A body that is not a JSON object makes JObject.Parse throw.
                    Requests.Enqueue(JObject.Parse(body));
                }

                await nextStep();
            });
            next(app);
        };
    }
}
