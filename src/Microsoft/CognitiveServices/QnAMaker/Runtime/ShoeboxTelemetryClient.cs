/*
 * Sends runtime traces, exceptions and metrics to a telemetry logger, and stamps most calls with
 * host, region and build values held in static properties, plus the caller's source location. Each
 * Track method except TrackEvent goes through the private SetCommonLogProps helper, which creates
 * the property dictionary when none is given and writes fixed keys into it; metric calls skip the
 * source-location keys. TrackInfo differs: when its properties carry an Azure-Resource-Id entry,
 * it sends a diagnostic record to the monitoring logger instead of a trace. The static values are
 * shared by every instance and are read at each call, so they carry null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CloudAI.Containers.Diagnostics;
using Microsoft.CloudAI.Containers.Monitoring;
using Microsoft.Extensions.Logging;
using IMonitoringLogger = Microsoft.CloudAI.Containers.Monitoring.IMonitoringLogger;
using ITelemetryClient = Microsoft.QnAMaker.Common.Interfaces.ITelemetryClient;

namespace Microsoft.CognitiveServices.QnAMaker.Runtime
{
    public class ShoeboxTelemetryClient : ITelemetryClient
    {
        private readonly ITelemetryLogger<ShoeboxTelemetryClient> logger;
        private readonly IMonitoringLogger monitoringLogger;

        /// <summary>
        /// Static, so one value serves every instance; SetCommonLogProps reads it on each call, so
        /// a later assignment affects only later telemetry.
        /// </summary>
        public static string HostName { get; set; }

        public static string Region { get; set; }

        public static string BuildNumber { get; set; }

        public ShoeboxTelemetryClient(ITelemetryLogger<ShoeboxTelemetryClient> logger,
            IMonitoringLogger monitoringLogger)
        {
            this.logger = logger;
            this.monitoringLogger = monitoringLogger;
        }

        public void TrackError(
            string message,
            IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            // Because properties is passed by ref, a null argument becomes a new dictionary here
            // before TrackTrace sees it. A dictionary supplied by the caller is modified in place,
            // and any existing values under the host, region, build and Src keys are overwritten.
            this.SetCommonLogProps(ref properties, lineNumber, caller, filePath);
            this.logger.TrackTrace(message, LogLevel.Error, properties, null);
        }

        public void TrackEvent(string eventName, IDictionary<string, string> properties = null,
            IDictionary<string, double> metrics = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            this.logger.TrackEvent(eventName, properties, null, null);
        }

        public void TrackException(Exception exception, IDictionary<string, string> properties = null,
            IDictionary<string, double> metrics = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            // Each exception also adds 1 to the ExceptionCounts metric. That metric goes through
            // TrackMetric with its own new dictionary, before this exception's properties are
            // stamped.
            this.TrackMetric("ExceptionCounts", 1);
            this.SetCommonLogProps(ref properties, lineNumber, caller, filePath);
            this.logger.TrackException(exception, properties, null, null);
        }

        public void TrackInfo(string message, IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            // Extract resource ID into MonitorRequiredProperties
            if (properties != null && properties.TryGetValue("Azure-Resource-Id", out string resourceUri))
            {
                // The resource id is sent upper-cased, so an id of /subscriptions/abc arrives as
                // /SUBSCRIPTIONS/ABC. The category is fixed to Trace, and the message becomes the
                // operation name.
                MonitorRequiredProperties requiredProperties = new MonitorRequiredProperties()
                {
                    Category = "Trace",
                    OperationName = message,
                    Properties = properties,
                    ResourceId = resourceUri.ToUpper(),
                    Time = DateTime.UtcNow
                };

                // In this branch no host, region, build or source keys are added; the caller's
                // dictionary is sent as it stands, Azure-Resource-Id included.
                this.monitoringLogger.TraceDiagnosticLog(requiredProperties, null);
            }
            else
            {
                // Without a resource id, the message is logged at Trace level with the common and
                // source-location properties.
                this.SetCommonLogProps(ref properties, lineNumber, caller, filePath);
                this.logger.TrackTrace(message, LogLevel.Trace, properties, null);
            }
        }

        public void TrackWarning(string message, IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            this.SetCommonLogProps(ref properties, lineNumber, caller, filePath);
            this.logger.TrackTrace(message, LogLevel.Warning, properties, null);
        }

        public void TrackMetric(string name, double value, IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            // Metric stamping adds only host, region and build; the SrcLine, SrcCaller and SrcFile
            // keys are left out.
            this.SetCommonLogProps(ref properties, metricPropsOnly: true);
            this.logger.TrackMetric(name, value, properties, null);
        }

        public void TrackRequestMetric(double value, string operationName, string status)
        {
            // A new dictionary per call, so the Operation key never lands in a dictionary the
            // caller owns.
            IDictionary<string, string> properties = new Dictionary<string, string>();
            this.SetCommonLogProps(ref properties, metricPropsOnly: true);

            properties["Operation"] = operationName;
            // The metric is named after the status. For example, TrackRequestMetric(42, "Query",
            // "Success") sends metric Success with value 42 and property Operation=Query.
            this.logger.TrackMetric(status, value, properties, null);
        }

        /// <summary>
        /// Writes the three shared keys first, then returns early for metrics, so only non-metric
        /// calls get the Src keys. Assigning through the indexer replaces existing keys, where Add
        /// would throw on a duplicate.
        /// </summary>
        private void SetCommonLogProps(ref IDictionary<string, string> properties, int lineNumber = 0, string caller = "", string filePath = "", bool metricPropsOnly = false)
        {
            // The ref parameter hands this new instance back to the caller, so later logger calls
            // see a non-null dictionary.
            properties = properties ?? new Dictionary<string, string>();
            properties["ContainerHostName"] = HostName;
            properties["TelemetryRegion"] = Region;
            properties["BuildNumber"] = BuildNumber;
            if (metricPropsOnly == true)
            {
                return;
            }
            properties["SrcLine"] = lineNumber.ToString();
            properties["SrcCaller"] = caller;
            properties["SrcFile"] = filePath;
        }
    }
}
