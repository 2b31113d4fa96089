/*
 * Builds and holds, as a process-wide singleton, the runtime's service graph: settings, secrets,
 * event manager, storage, index helpers, ranker, endpoint settings and the QnA Maker service. The
 * private constructor runs InitializeRuntimeService once. That method reads configuration into
 * settings, loads secrets, creates table storage only in multi-tenant mode, then wires the
 * dependent services in order and passes RefreshRuntimeLanguage to QnAMakerService as a callback.
 * The static Language property is shared state: it is set at startup for single-tenant runtimes
 * and can be reloaded later through that callback. RuntimeConfig.IsInitialized is set only after
 * every step has completed.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Extensions.Configuration;
using Microsoft.QnAMaker.Common.Constants.Enums;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Telemetry;
using QnAMakerRuntimeWebApi;
using Microsoft.CognitiveServices.QnAMaker.Runtime;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Events;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Secrets;
using Microsoft.QnaMaker.Common.SecretStorage;
using Microsoft.QnAMakerRuntimeWebApi.Handler;
using Microsoft.QnaMaker.Common.Runtime;

namespace Microsoft.QnAMakerRuntimeWebApi.Services
{
    public sealed class RuntimeServices
    {
        /// <summary>
        /// Placeholder id used only by WarmupStorage for its endpoint-key fetch.
        /// </summary>
        private const string DummyCsId = "DummyCSId";

        private static readonly object Locker = new object();

        /// <summary>
        /// Assigned once by GetInstance; every later call returns this same object.
        /// </summary>
        private static RuntimeServices instance = null;

        /// <summary>
        /// Static and shared by all callers; it stays Unspecified until SetRuntimeLanguage assigns
        /// a value.
        /// </summary>
        public static Language Language { get; private set; } = Language.Unspecified;

        private KeepAliveService keepAliveService;

        private IndexHelperProvider indexHelperProvider;

        /// <summary>
        /// Private, so instances come only from GetInstance. A null telemetry client is replaced
        /// with an AppInsightsTelemetryClient during initialization.
        /// </summary>
        private RuntimeServices(IConfiguration configuration, ITelemetryClient telemetryClient = default(ITelemetryClient))
        {
            this.Configuration = configuration;
            this.TelemetryClient = telemetryClient;

            this.InitializeRuntimeService();
        }

        public IConfiguration Configuration { get; }

        public EventManager EventManager { get; private set; }

        public ITelemetryClient TelemetryClient { get; private set; }

        public QnAMakerService QnamakerService { get; private set; }

        public RuntimeSettings RuntimeSettings { get; private set; }

        public EndpointSettingsManager EndpointSettingsManager { get; private set; }

        public ActiveLearningClusteringServiceHandler ActiveLearningClusteringServiceHandler { get; private set; }

        public RuntimeConfigHandler RuntimeConfigHandler { get; private set; }

        public AzureTableStorage AzureTableStorage { get; private set; }

        public StorageManager StorageManager { get; private set; }

        public SynonymsProvider SynonymProvider { get; private set; }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two threads that both passed the outer test from building two graphs.
        /// The arguments matter only on the first successful call. If the constructor throws,
        /// instance stays null and the next call tries again.
        /// </summary>
        public static RuntimeServices GetInstance(IConfiguration configuration, ITelemetryClient telemetryClient = default(ITelemetryClient))
        {
            if (instance == null)
            {
                lock (Locker)
                {
                    if (instance == null)
                    {
                        instance = new RuntimeServices(configuration, telemetryClient);
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// Blocks the calling thread on GetEndpointkeys for the placeholder id. It does this only
        /// in multi-tenant mode, the only mode in which StorageManager is created.
        /// </summary>
        public void WarmupStorage()
        {
            if (this.RuntimeSettings.IsMultiTenant)
            {
                this.StorageManager.GetEndpointkeys(DummyCsId).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The condition reads force OR all three of the others. Without force, it reloads only
        /// when multiple test indexes are off, multiple languages are disabled and Language is
        /// still Unspecified. Once Language holds any other value, an unforced call does nothing.
        /// </summary>
        public void RefreshRuntimeLanguage(bool force = false, MultipleLanguagesState multipleLanguagesState = MultipleLanguagesState.Disabled)
        {
            if (force
                || !RuntimeConfig.EnableMultipleTestIndex && multipleLanguagesState == MultipleLanguagesState.Disabled &&
                Language == Language.Unspecified)
            {
                RuntimeServices.SetRuntimeLanguage(this.indexHelperProvider.GetAzureSearchIndexer(), multipleLanguagesState);
            }
        }
        
        
        private static void SetRuntimeLanguage(AzureSearchIndexer azureSearchIndexer, MultipleLanguagesState multipleLanguagesState)
        {
            // A null indexer or a null result sets Language back to Unspecified, so a later
            // unforced refresh can run again if the other two conditions hold.
            Language = azureSearchIndexer?.GetTestIndexLanguage(null, multipleLanguagesState) ?? Language.Unspecified;
        }

        /// <summary>
        /// Without a SAS token, this returns the development-storage account. With one, it builds
        /// an account from the token, the configured account name and the endpoint suffix, using
        /// HTTPS through the final true.
        /// </summary>
        private CloudStorageAccount GetCloudStorageAccount()
        {
            string storageAccountName = this.Configuration["StorageAccountName"];
            string storageAccountSuffix = this.Configuration["StorageAccountSuffix"];

            string sasToken = this.Configuration["SASToken"];

            if (string.IsNullOrEmpty(sasToken))
            {
                return CloudStorageAccount.Parse("UseDevelopmentStorage=true");
            }

            StorageCredentials storageCredentials = new StorageCredentials(sasToken);
            return new CloudStorageAccount(storageCredentials, storageAccountName, storageAccountSuffix, true);
        }

        private void InitializeRuntimeService()
        {
            try
            {
                if (this.TelemetryClient == null)
                {
                    this.TelemetryClient = new AppInsightsTelemetryClient();
                }

                // Logged before any step that can fail, so a start message without a matching
                // completion message marks an initialization that threw.
                this.TelemetryClient.TrackInfo("Starting RuntimeService Initialization");

                // Sets custom metric counter values to 0. If creation fails
                // then their nullability will cause an unhandled exception in the intialization try loop
                RuntimeMetrics.ResetRuntimeMetrics();

                // A new SettingsManager is used here, so its cache lives only for this call;
                // settings is a flat copy of every configuration key.
                Dictionary<string, string> settings = new SettingsManager().GetSettings(this.Configuration);

                this.RuntimeSettings = new RuntimeSettings(settings);

                SecretProvider secretProvider = new SecretProvider(settings, this.TelemetryClient);
                // Secrets are loaded before any service that receives secretProvider is built.
                secretProvider.LoadSecrets();

                // RuntimeConfigHandler stays null when runtime-config refresh is disabled.
                if (this.RuntimeSettings.IsRefreshRuntimeConfigEnabled)
                {
                    this.RuntimeConfigHandler = new RuntimeConfigHandler(this.RuntimeSettings, this.TelemetryClient, this.Configuration["TelemetryRegion"]);
                }
                
                this.EventManager = new EventManager(this.RuntimeSettings.ComputerName, this.RuntimeSettings.ConfigFilesPath, this.TelemetryClient);

                // In single-tenant mode, AzureTableStorage, StorageManager and SynonymProvider
                // stay null and are passed on as null to the services built below.
                if (this.RuntimeSettings.IsMultiTenant)
                {
                    CloudStorageAccount cloudStorageAccount = this.GetCloudStorageAccount();
                    AzureTableStorageContext azureTableStorageContext = new AzureTableStorageContext(cloudStorageAccount);
                    this.AzureTableStorage = new AzureTableStorage(azureTableStorageContext);
                    this.StorageManager = new StorageManager(this.AzureTableStorage);
                    this.SynonymProvider = new SynonymsProvider(this.TelemetryClient, this.RuntimeSettings.DefaultLanguageAlterationsUri, this.StorageManager);
                }

                this.indexHelperProvider = new IndexHelperProvider(this.RuntimeSettings, secretProvider, this.AzureTableStorage);
                RankerHelper rankerHelper = new RankerHelper(this.RuntimeSettings.ConfigFilesPath, this.RuntimeSettings.ConfigFilesPathOld, this.RuntimeSettings.ComputerName, this.RuntimeSettings.IsMultiTenant, this.StorageManager, this.TelemetryClient);

                ActiveLearningService activeLearningService = new ActiveLearningService(this.RuntimeSettings, this.indexHelperProvider);
                this.EndpointSettingsManager = new EndpointSettingsManager(this.RuntimeSettings.ConfigFilesPath, this.EventManager, activeLearningService, rankerHelper, this.RuntimeSettings.IsMultiTenant);
                // Built after everything it takes. RefreshRuntimeLanguage is handed over as a
                // method group, so the service can call it later with its own force and
                // language-state arguments.
                this.QnamakerService = new QnAMakerService(this.indexHelperProvider, rankerHelper, this.TelemetryClient, this.RuntimeSettings.DefaultAnswer, this.EventManager, this.EndpointSettingsManager, activeLearningService, this.RefreshRuntimeLanguage, this.RuntimeSettings, this.AzureTableStorage, this.SynonymProvider, secretProvider);
                this.ActiveLearningClusteringServiceHandler = new ActiveLearningClusteringServiceHandler(this.TelemetryClient, activeLearningService, this.RuntimeSettings);
                this.keepAliveService = new KeepAliveService(this.TelemetryClient, this.RuntimeSettings);

                // Single-tenant runtimes set the language now. Multi-tenant runtimes leave it
                // Unspecified until a refresh call sets it.
                if (!this.RuntimeSettings.IsMultiTenant)
                {
                    RuntimeServices.SetRuntimeLanguage(this.indexHelperProvider.GetAzureSearchIndexer(), MultipleLanguagesState.Disabled);
                }

                // Reached only when every step above succeeded. Any exception skips this line and
                // propagates out of the constructor to the caller of GetInstance.
                RuntimeConfig.IsInitialized = true;

                this.TelemetryClient.TrackInfo("Completed RuntimeService Initialization");
            }
            catch
            {
                throw;
            }
        }
    }
}
