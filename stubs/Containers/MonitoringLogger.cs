// Stand-in for the container monitoring library: diagnostic logs of a resource are written as log
// lines through Microsoft.Extensions.Logging.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Microsoft.CloudAI.Containers.Monitoring
{
    public interface IMonitoringLogger
    {
        void TraceDiagnosticLog(MonitorRequiredProperties requiredProperties, string correlationId);
    }

    public class MonitorRequiredProperties
    {
        public string Category { get; set; }

        public string OperationName { get; set; }

        public IDictionary<string, string> Properties { get; set; }

        public string ResourceId { get; set; }

        public DateTime Time { get; set; }
    }

    public class MonitoringLogger : IMonitoringLogger
    {
        private readonly ILogger<MonitoringLogger> logger;

        public MonitoringLogger(ILogger<MonitoringLogger> logger)
        {
            this.logger = logger;
        }

        public void TraceDiagnosticLog(MonitorRequiredProperties requiredProperties, string correlationId)
        {
            this.logger.LogInformation("Diagnostic {Log}", JsonConvert.SerializeObject(requiredProperties));
        }
    }
}
