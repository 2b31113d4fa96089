/*
 * Spreads runtime changes between computers that share the config folder by writing one JSON file
 * per event, named by a new GUID or by the fake prefix and a given id. ApplyEvents runs from the
 * scheduler loop, or on demand from ForceEventLoopAsync. It walks the files oldest first and hands
 * each one it has not yet recorded to the handler registered for that event's type. Events written
 * by this computer are recorded without being handled, unless the name carries the fake prefix.
 * EndpointSettingsManager and QnAMakerService register their handlers in their constructors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Events.Models;
using Microsoft.QnAMaker.Common.Interfaces;
using Microsoft.QnAMaker.Common.Services;
using Microsoft.QnaMaker.Common.Runtime;
using Newtonsoft.Json;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime.Events
{
    /// <summary>
    /// Writes runtime events as files in the events folder under the config folder. Its loop (every
    /// minute while RuntimeConfig.EnableEventManager, or when forced) applies each event not yet
    /// applied that another computer wrote or that was written as a fake, through the handler
    /// registered for the event's type.
    /// </summary>
    public class EventManager
    {
        private const string EventsDirectoryName = "events";
        private const string FakeEventPrefix = "fake_";
        private const int LoopPeriodInMinutes = 1;
        private readonly string computerName;
        private readonly string eventsPath;
        private readonly ITelemetryClient telemetryClient;
        /// <summary>
        /// Holds one handler per event type; registering again for a type replaces the earlier
        /// handler.
        /// </summary>
        private readonly ConcurrentDictionary<RuntimeEventType, Action<RuntimeEvent>> handlers = new ConcurrentDictionary<RuntimeEventType, Action<RuntimeEvent>>();
        /// <summary>
        /// Holds the ids of events already dealt with, one per file name seen. It is also the lock
        /// that stops a forced pass and a scheduled pass from applying events at the same time.
        /// </summary>
        private readonly HashSet<string> appliedEvents = new HashSet<string>();
        private readonly SchedulerService schedulerService;

        public EventManager(string computerName, string configFilesPath, ITelemetryClient telemetryClient)
        {
            this.computerName = computerName;
            this.eventsPath = Path.Combine(configFilesPath, EventsDirectoryName);
            this.telemetryClient = telemetryClient;
            // While RuntimeConfig.EnableEventManager is off, the job returns true without reading
            // any file, so the scheduler counts the tick as a success. The same one-minute value
            // is given for both periods.
            this.schedulerService = new SchedulerService(() => !RuntimeConfig.EnableEventManager || this.ApplyEvents(), telemetryClient, LoopPeriodInMinutes, LoopPeriodInMinutes);
        }

        public void RegisterHandler(RuntimeEventType eventType, Action<RuntimeEvent> handler)
        {
            this.handlers[eventType] = handler;
        }

        /// <summary>
        /// Writes an event of this computer for the other computers.
        /// </summary>
        public void WriteEvent(RuntimeEvent runtimeEvent)
        {
            this.Write(Guid.NewGuid().ToString("N"), runtimeEvent);
        }

        /// <summary>
        /// Writes an event under the id that this computer's loop applies too.
        /// </summary>
        public void WriteFakeEvent(string fakeId, RuntimeEvent runtimeEvent)
        {
            this.Write(FakeEventPrefix + fakeId, runtimeEvent);
        }

        public Task ForceEventLoopAsync()
        {
            return Task.Run(this.ApplyEvents);
        }

        private void Write(string eventId, RuntimeEvent runtimeEvent)
        {
            // A name already set on the event is kept; only an event without a name gets this
            // computer's name.
            runtimeEvent.ComputerName ??= this.computerName;
            Directory.CreateDirectory(this.eventsPath);
            File.WriteAllText(Path.Combine(this.eventsPath, eventId + ".json"), JsonConvert.SerializeObject(runtimeEvent));
        }

        private bool ApplyEvents()
        {
            if (!Directory.Exists(this.eventsPath))
            {
                return true;
            }

            lock (this.appliedEvents)
            {
                // Ordering by last write time applies older changes before newer ones.
                foreach (var file in Directory.GetFiles(this.eventsPath, "*.json").OrderBy(File.GetLastWriteTimeUtc))
                {
                    var eventId = Path.GetFileNameWithoutExtension(file);
                    if (this.appliedEvents.Contains(eventId))
                    {
                        continue;
                    }

                    try
                    {
                        var runtimeEvent = JsonConvert.DeserializeObject<RuntimeEvent>(File.ReadAllText(file));
                        // The handler is skipped for this computer's own events, because the
                        // change was already made where the event was written. The fake prefix
                        // makes this computer apply the event anyway.
                        if (runtimeEvent.ComputerName != this.computerName || eventId.StartsWith(FakeEventPrefix))
                        {
                            // A type with no registered handler throws KeyNotFoundException, which
                            // the catch below logs.
                            this.handlers[runtimeEvent.EventType](runtimeEvent);
                        }

                        // The id is recorded only after the handler returns, so an unreadable file
                        // or a failing handler is tried again on every later pass.
                        this.appliedEvents.Add(eventId);
                    }
                    catch (Exception ex)
                    {
                        this.telemetryClient.TrackException(ex, new Dictionary<string, string> { { "Event", eventId } });
                    }
                }
            }

            return true;
        }
    }
}
