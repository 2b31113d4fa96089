using System;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.QnAMaker.Runtime.Events.Models;
using Microsoft.QnAMaker.Common.Interfaces;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime.Events
{
    /// <summary>
    /// Writes runtime events as files under the config folder and applies those written by other
    /// computers or as fakes.
    /// </summary>
    public class EventManager
    {
        private readonly string computerName;
        private readonly string configFilesPath;
        private readonly ITelemetryClient telemetryClient;

        public EventManager(string computerName, string configFilesPath, ITelemetryClient telemetryClient)
        {
            this.computerName = computerName;
            this.configFilesPath = configFilesPath;
            this.telemetryClient = telemetryClient;
        }

        public void WriteFakeEvent(string fakeId, RuntimeEvent runtimeEvent)
        {
            throw new NotImplementedException("Issue 4: events (J17).");
        }

        public Task ForceEventLoopAsync()
        {
            throw new NotImplementedException("Issue 4: events (J17).");
        }
    }
}
