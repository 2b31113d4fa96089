/*
 * Builds the runtime web host. It runs in one of two modes selected by
 * RuntimeSettings.IsMultiTenant. The constructor sets global JSON defaults, data endpoint
 * constants and, in single-tenant mode, the Application Insights key. ConfigureServices registers
 * the endpoint-key filter and then either the multi-tenant stack (telemetry loggers, Key Vault
 * secrets, table encryption, secrets copied into configuration) or the single-tenant stack (App
 * Insights client and data cleanup). Configure adds exception handling, a path rewrite for
 * multi-tenant mode, and routing, and then adjusts the telemetry channel endpoint and logs
 * startup. The runtimeSettings and secretsStore fields carry state between the constructor,
 * ConfigureServices and the private helpers, so those methods depend on running in that order.
 */
namespace QnAMakerRuntimeWebApiCore
{
    using System;
    using System.Collections.Generic;
    using Microsoft.ApplicationInsights.Extensibility;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Rewrite;
    using Microsoft.Azure.KeyVault.Core;
    using Microsoft.CloudAI.Containers.Diagnostics;
    using Microsoft.CognitiveServices.QnAMaker.Runtime;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using Microsoft.QnAMaker.Common.Constants;
    using Microsoft.QnAMaker.Common.Helpers;
    using Microsoft.QnAMaker.Common.Interfaces;
    using Microsoft.QnAMaker.Common.Telemetry;
    using Microsoft.QnAMaker.Common.Utilities;
    using Microsoft.QnAMakerRuntimeWebApi.Data;
    using Microsoft.QnAMakerRuntimeWebApi.Handler;
    using Microsoft.QnAMakerRuntimeWebApiCore.Extensions;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Serialization;
    using QnAMakerRuntimeWebApi;

    /// <summary>
    /// Startup class for QnaMaker Runtime APP
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// The telemetry key and endpoint are resolved once in the constructor and reused in
        /// ConfigureServices and Configure.
        /// </summary>
        private readonly string appInsightsKey;
        private readonly string appInsightsFairfaxEndpoint;
        private readonly bool isFairfaxEnvironment;
        /// <summary>
        /// Parsed from the same settings dictionary that the appconfig endpoint returns; its
        /// IsMultiTenant value drives every mode branch in this class.
        /// </summary>
        private RuntimeSettings runtimeSettings;
        /// <summary>
        /// Set only in multi-tenant mode by ConfigureServices; PopulateConfigurationUsingKeyVault
        /// and UpdateConfigurationFromKeyvault depend on it being assigned first.
        /// </summary>
        private KeyVaultSecretsStore secretsStore;

        private const string KeyVaultSecretIdentifierStringFormat = "https://{0}.vault.azure.net/secrets/{1}";
        /// <summary>
        /// Configuration keys that receive secret values copied from Key Vault, so later readers
        /// find them under these plain names.
        /// </summary>
        private const string SASTokenConfigName = "SASToken";
        private const string AzureSearchAdminKeyConfigName = "AzureSearchAdminKey";

        /// <summary>
        /// Initializes a new instance of the <see cref="Startup" /> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        public Startup(IConfiguration configuration)
        {
            this.Configuration = configuration;

            // This will update the global json settings for the all the serializations in newtonsoft json
            JsonConvert.DefaultSettings = () => this.UpdateJsonSerializerSettings(new JsonSerializerSettings());

            // Only needs Configuration, so it can run before RuntimeSettings is built.
            this.InitializeDataConstants();

            IDictionary<string, string> appSettings = new SettingsManager().GetSettings(this.Configuration);
            this.runtimeSettings = new RuntimeSettings(appSettings);
            // Set to true only when the configured Azure environment is USGOV; it decides whether
            // telemetry is sent to the alternate endpoint.
            this.isFairfaxEnvironment = (this.runtimeSettings.AzureEnvironment == AzureCloudEnvironments.USGOV);
            this.appInsightsFairfaxEndpoint = this.runtimeSettings.TelemetryChannelEndpointAddressFairfax;

            // Multi-tenant mode skips this block, so appInsightsKey stays null there and no App
            // Insights registration happens later.
            if (!this.runtimeSettings.IsMultiTenant)
            {
                this.appInsightsKey = this.runtimeSettings.UserAppInsightsKey;
                // A user-supplied key takes precedence; the instrumentation key is used only when
                // the user key is null or empty.
                if (string.IsNullOrEmpty(this.appInsightsKey))
                {
                    this.appInsightsKey = this.runtimeSettings.AppInsightsInstrumentationKey;
                }

                if (!string.IsNullOrEmpty(this.appInsightsKey))
                {
                    // Sets the process-wide active telemetry configuration directly, before
                    // dependency injection registers anything.
                    TelemetryConfiguration.Active.InstrumentationKey = this.appInsightsKey;
                    if (this.isFairfaxEnvironment)
                    {
                        TelemetryConfiguration.Active.TelemetryChannel.EndpointAddress = this.appInsightsFairfaxEndpoint;
                    }
                }
            }
        }

        /// <summary>
        /// Gets IConfiguration.
        /// </summary>
        public IConfiguration Configuration { get; }

        /// <summary>
        /// Configure services.
        /// </summary>
        /// <param name="services">Service collection.</param>
        public void ConfigureServices(IServiceCollection services)
        {
            // Registered globally, so it runs for every action; the filter itself decides from the
            // EPAuthorize marker whether a check applies.
            services.AddMvc(options =>
                options.Filters.Add(typeof(Filters.EPAuthorizationFilter)));

            services.AddControllers().AddNewtonsoftJson(
                x =>
                {
                    // Reuses the same settings as JsonConvert.DefaultSettings. The following cast
                    // is valid because that method has just set a
                    // CamelCasePropertyNamesContractResolver, which derives from
                    // DefaultContractResolver. Turning off ProcessDictionaryKeys keeps dictionary
                    // keys as given, so a key such as "BuildNumber" is not changed to
                    // "buildNumber".
                    this.UpdateJsonSerializerSettings(x.SerializerSettings);
                    ((DefaultContractResolver)x.SerializerSettings.ContractResolver).NamingStrategy.ProcessDictionaryKeys = false;
                });

            if (this.runtimeSettings.IsMultiTenant)
            {
                services.AddTelemetryLogger(this.Configuration);
                services.AddMonitoringLogger(this.Configuration);
                // In multi-tenant mode every ITelemetryClient consumer, including the controllers
                // and the authorization filter, receives this implementation.
                services.AddSingleton<ITelemetryClient, ShoeboxTelemetryClient>();

                this.secretsStore = new KeyVaultSecretsStore(this.Configuration, useCertificateAuth: false);

                // Add the keyvault secret store as a singleton, since it may be used by more than one Telemetry Logger (such as by genevaLogger)
                services.AddSingleton<ISecretsStore>(this.secretsStore);

                // ConfigureServices is synchronous, so the key fetch blocks here; the key then
                // configures the static client-side encryptor used by StorageManager.
                IKey key = this.secretsStore.GetKeyAsync().GetAwaiter().GetResult();
                StorageManager.ClientSideEncryptor = new AzureTableClientSideEncryptor(key, useLegacyEncryption: true);

                // Must follow the secretsStore assignment above, because the helper reads secrets
                // through that field.
                this.PopulateConfigurationUsingKeyVault();
            }
            else
            {
                // A single instance is both registered and handed to DataCleanupHandler, so both
                // share one telemetry client.
                var telemetryLogger = new AppInsightsTelemetryClient();
                services.AddSingleton<ITelemetryClient>(telemetryLogger);

                if (!string.IsNullOrEmpty(this.appInsightsKey))
                {
                    services.AddApplicationInsightsTelemetry(opt =>
                    {
                        opt.InstrumentationKey = this.appInsightsKey;
                    });
                }

                // Registered as a ready-made instance, so it is constructed here during service
                // configuration rather than on first resolution.
                services.AddSingleton(new DataCleanupHandler(this.Configuration, telemetryLogger));
            }
        }

        /// <summary>
        /// Gets the startup time for this container
        /// </summary>
        public static string StartupTime { get; } = DateTime.UtcNow.ToString();

        /// <summary>
        /// Configures application.
        /// </summary>
        /// <param name="app">Applicaiton builder.</param>
        /// <param name="env">Hosting environment.</param>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Custom Exception Handling MiddleWare
            app.ConfigureCustomExceptionMiddleware();

            // Support URLs based on QnAMakerBotJson that route to /qnamaker.
            if (this.runtimeSettings.IsMultiTenant)
            {
                // The rewrite rule matches the path without its leading slash:
                // "/qnamaker/endpointkeys" becomes "/endpointkeys", and no later rewrite rules are
                // applied. It is added before UseRouting so that routing sees the rewritten path.
                var rewriteOptions = new RewriteOptions();
                rewriteOptions.AddRewrite("^qnamaker/(.*)", "$1", skipRemainingRules: true);
                app.UseRewriter(rewriteOptions);
            }

            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

            if (app != null)
            {
                var serviceProvider = app.ApplicationServices;
                // GetService returns null when no telemetry channel has been registered, and the
                // null check below handles that case.
                var telemetryChannel = serviceProvider.GetService<Microsoft.ApplicationInsights.Channel.ITelemetryChannel>();

                // The below lines are needed to set the endpoint address to fairfax if we are in Fairfax
                if (telemetryChannel != null && this.isFairfaxEnvironment)
                {
                    telemetryChannel.EndpointAddress = this.appInsightsFairfaxEndpoint;
                }

                if (this.runtimeSettings.IsMultiTenant)
                {
                    this.LogContainerStartup(app);
                }
            }
        }

        /// <summary>
        /// Serializer setting.
        /// </summary>
        /// <param name="jsonSerializerSettings">JsonSerializerSettings object</param>
        private JsonSerializerSettings UpdateJsonSerializerSettings(JsonSerializerSettings jsonSerializerSettings)
        {
            // Replaces the converter list outright rather than appending to it, so any converters
            // already in the supplied settings are dropped. Null properties are omitted and enums
            // are written as strings.
            jsonSerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            jsonSerializerSettings.Converters = new List<JsonConverter> { new StringEnumConverter() };
            jsonSerializerSettings.MaxDepth = int.MaxValue;
            return jsonSerializerSettings;
        }

        /// <summary>
        /// Only called in multi-tenant mode. It sets static host, region and build values on the
        /// telemetry client type before emitting the startup event and metric.
        /// </summary>
        private void LogContainerStartup(IApplicationBuilder app)
        {
            ITelemetryClient telemetryClient = app.ApplicationServices.GetService<ITelemetryClient>();
            ShoeboxTelemetryClient.HostName = Environment.MachineName;
            ShoeboxTelemetryClient.Region = this.Configuration["TelemetryRegion"];
            ShoeboxTelemetryClient.BuildNumber = this.Configuration["BuildNumber"];

            try
            {
                var genevaTelemetryLoggerType = typeof(GenevaTelemetryLogger);
                // Uses reflection to read a non-public static field. If the field is missing, the
                // null result causes an exception in the next step, which is caught below.
                // Replacing the resolver with DefaultContractResolver stops that logger from
                // camel-casing property names.
                var serializerSettingsField = genevaTelemetryLoggerType.GetField("SerializerSettings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                JsonSerializerSettings serializerSettings = (JsonSerializerSettings)serializerSettingsField.GetValue(null);
                serializerSettings.ContractResolver = new DefaultContractResolver();
            }
            catch (Exception ex)
            {
                // Failures are only reported to telemetry, so startup continues and the startup
                // info and metric are still sent.
                telemetryClient.TrackException(ex, new Dictionary<string, string>()
                {
                    { "Msg", "Error Updating Geneva Serializer Settings." },
                });
            }

            telemetryClient.TrackInfo("Container Starting Up");
            telemetryClient.TrackMetric("ContainerStartup", 1);
        }

        /// <summary>
        /// Blocks on the async read. An empty or null secret leaves any existing configuration
        /// value under configurationName unchanged.
        /// </summary>
        private void UpdateConfigurationFromKeyvault(string secretName, string configurationName)
        {
            var secretVal = this.secretsStore.GetSecretValueAsync(secretName).Result;
            if (!string.IsNullOrEmpty(secretVal))
            {
                Configuration[configurationName] = secretVal;
            }
        }

        private void PopulateConfigurationUsingKeyVault()
        {
            // SAS Key
            string secretName = Configuration["SASTokenKeyVaultSecret"];
            // Each secret is copied only when its secret-name setting is present and not blank;
            // otherwise the target configuration key is left alone.
            if (!string.IsNullOrWhiteSpace(secretName))
            {
                // Get from singleton as we will be accessing again frequently
                UpdateConfigurationFromKeyvault(secretName, SASTokenConfigName);
            }

            // Azure Search Key
            secretName = Configuration["AzureSearchAdminKeySecretName"];
            if (!string.IsNullOrWhiteSpace(secretName))
            {
                // Get from singleton as we will be accessing again frequently
                UpdateConfigurationFromKeyvault(secretName, AzureSearchAdminKeyConfigName);
            }
        }

        /// <summary>
        /// Builds the three download locations from a single base. For a base of "X", the ranker
        /// data becomes "X/qnamakerdata/Data_V5.zip". A missing base concatenates as empty, which
        /// leaves just "/qnamakerdata/..." paths.
        /// </summary>
        private void InitializeDataConstants()
        {
            string runtimeDataEndpoint = this.Configuration["RuntimeDataEndpoint"];
            DataConstants.RankerDataEndPoint = runtimeDataEndpoint + "/qnamakerdata/Data_V5.zip";
            DataConstants.StaticDataEndPoint = runtimeDataEndpoint + "/qnamakerdata/dssmmodel.zip";
            DataConstants.SynonymMapEndPoint = runtimeDataEndpoint + "/qnamakerdata/synonym-map.txt";
        }
    }
}
