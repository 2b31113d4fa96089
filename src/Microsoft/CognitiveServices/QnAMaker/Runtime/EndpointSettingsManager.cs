/*
 * Holds the endpoint settings in two places, the JSON file and a field, and copies their active
 * learning flag onto ActiveLearningService.IsEnabled whenever either changes. The constructor
 * loads the file at once and registers a reload for EndpointSettings events, so an update written
 * by another computer sharing the config folder arrives here when the event loop applies that
 * event. Updates and reloads both run under one lock, while GetEndpointSettings reads the field
 * without it.
 */
using System.IO;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Events;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Events.Models;
using Microsoft.QnAMaker.Common.Models.DTOs;
using Newtonsoft.Json;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    /// <summary>
    /// Keeps the endpoint settings in a JSON file under the config folder and a copy in memory,
    /// and tells the active learning service whether active learning is on.
    /// </summary>
    public class EndpointSettingsManager
    {
        private const string EndpointSettingsFileName = "EndpointSettings.json";
        /// <summary>
        /// Static, so every instance in the process serializes its file writes and reloads against
        /// the others.
        /// </summary>
        private static readonly object Locker = new object();
        private readonly string settingsFilePath;
        private readonly EventManager eventManager;
        private readonly ActiveLearningService activeLearningService;
        private EndpointSettingsDTO endpointSettings;

        public EndpointSettingsManager(string configFilesPath, EventManager eventManager, ActiveLearningService activeLearningService, RankerHelper rankerHelper, bool isMultiTenant)
        {
            this.settingsFilePath = Path.Combine(configFilesPath, EndpointSettingsFileName);
            this.eventManager = eventManager;
            this.activeLearningService = activeLearningService;
            // Loading before registering the handler means the field is set before any event can
            // trigger a reload.
            this.ReloadEndpointSettings();
            eventManager.RegisterHandler(RuntimeEventType.EndpointSettings, e => this.ReloadEndpointSettings());
        }

        public EndpointSettingsDTO GetEndpointSettings()
        {
            return this.endpointSettings;
        }

        /// <summary>
        /// Parts left null in the update keep their stored values.
        /// </summary>
        public bool UpdateEndpointSettings(EndpointSettingsDTO update, QnaRequestContext qnaRequestContext)
        {
            lock (Locker)
            {
                // A new object is built rather than the stored one changed; only ActiveLearning is
                // carried over, so an update whose ActiveLearning is null keeps the stored one.
                var settings = new EndpointSettingsDTO
                {
                    ActiveLearning = update.ActiveLearning ?? this.endpointSettings.ActiveLearning,
                };

                // Lets the first write succeed when the config folder does not exist yet; an
                // existing folder is left as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(this.settingsFilePath));
                File.WriteAllText(this.settingsFilePath, JsonConvert.SerializeObject(settings));
                this.endpointSettings = settings;
                // A null ActiveLearning or a null Enable makes "== true" false, turning active
                // learning off.
                this.activeLearningService.IsEnabled = settings.ActiveLearning?.Enable == true;
            }

            // The event is written outside the lock, and it carries this computer's name, so this
            // computer's own loop only records it, and only the other computers reload.
            this.eventManager.WriteEvent(new RuntimeEvent { EventType = RuntimeEventType.EndpointSettings });
            return true;
        }

        /// <summary>
        /// Reads the settings file again; without one, active learning is off.
        /// </summary>
        public void ReloadEndpointSettings()
        {
            lock (Locker)
            {
                // A missing file gives settings whose ActiveLearning is present but empty. A file
                // that does not parse throws out of the lock, so the previous settings stay in
                // place.
                this.endpointSettings = File.Exists(this.settingsFilePath)
                    ? JsonConvert.DeserializeObject<EndpointSettingsDTO>(File.ReadAllText(this.settingsFilePath))
                    : new EndpointSettingsDTO { ActiveLearning = new ActiveLearningSettingsDTO() };
                this.activeLearningService.IsEnabled = this.endpointSettings.ActiveLearning?.Enable == true;
            }
        }
    }
}
