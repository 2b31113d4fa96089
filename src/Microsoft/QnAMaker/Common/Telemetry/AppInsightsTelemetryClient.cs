/*
 * Sends the runtime's telemetry to Application Insights through one TelemetryClient built on the
 * active configuration. Errors, info and warnings all become trace telemetry that differs only in
 * severity level, while events, exceptions and metrics pass straight through with their properties
 * and metrics. The caller line, member and file path parameters are filled in by the compiler but
 * never forwarded, so they don't reach the telemetry. Request metrics are turned into ordinary
 * metrics named after their status.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.QnAMaker.Common.Interfaces;

namespace Microsoft.QnAMaker.Common.Telemetry
{
    /// <summary>
    /// Telemetry client writing to Application Insights with the active configuration; without an
    /// instrumentation key nothing is sent.
    /// </summary>
    public class AppInsightsTelemetryClient : ITelemetryClient
    {
        /// <summary>
        /// Built once per instance from the process-wide TelemetryConfiguration.Active, so every
        /// instance sends through the same configuration.
        /// </summary>
        private readonly TelemetryClient client = new TelemetryClient(TelemetryConfiguration.Active);

        /// <summary>
        /// Sent as a trace with Error severity rather than as exception telemetry, so it appears
        /// among traces, not failures.
        /// </summary>
        public void TrackError(string message, IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            this.client.TrackTrace(message, SeverityLevel.Error, properties);
        }

        public void TrackEvent(string eventName, IDictionary<string, string> properties = null,
            IDictionary<string, double> metrics = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            this.client.TrackEvent(eventName, properties, metrics);
        }

        public void TrackException(Exception exception, IDictionary<string, string> properties = null,
            IDictionary<string, double> metrics = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            this.client.TrackException(exception, properties, metrics);
        }

        public void TrackInfo(string message, IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            this.client.TrackTrace(message, SeverityLevel.Information, properties);
        }

        public void TrackWarning(string message, IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            this.client.TrackTrace(message, SeverityLevel.Warning, properties);
        }

        public void TrackMetric(string name, double value, IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "")
        {
            this.client.TrackMetric(name, value, properties);
        }

        /// <summary>
        /// Example: value 120, operation "GenerateAnswer" and status "Success" give a metric named
        /// Success with value 120 and property Operation=GenerateAnswer; metrics of different
        /// operations share the status name and are told apart only by that property.
        /// </summary>
        public void TrackRequestMetric(double value, string operationName, string status)
        {
            this.client.TrackMetric(status, value, new Dictionary<string, string> { { "Operation", operationName } });
        }
    }
}
