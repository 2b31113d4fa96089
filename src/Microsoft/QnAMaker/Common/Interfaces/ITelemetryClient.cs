/*
 * Declares the telemetry sink, with one method per kind of record: error, info and warning traces,
 * events, exceptions, named metrics and request metrics. Every method except TrackRequestMetric
 * ends in three caller-info parameters. Callers therefore pass only the message, the properties
 * and, for events and exceptions, the metrics.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Microsoft.QnAMaker.Common.Interfaces
{
    /// <summary>
    /// Telemetry sink of the runtime: traces, events, exceptions and metrics.
    /// </summary>
    public interface ITelemetryClient
    {
        /// <summary>
        /// The caller-info attributes make the compiler fill lineNumber, caller and filePath from
        /// the call site when they are omitted. Passing them explicitly replaces those call-site
        /// values.
        /// </summary>
        void TrackError(string message, IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "");

        void TrackEvent(string eventName, IDictionary<string, string> properties = null,
            IDictionary<string, double> metrics = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "");

        void TrackException(Exception exception, IDictionary<string, string> properties = null,
            IDictionary<string, double> metrics = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "");

        void TrackInfo(string message, IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "");

        void TrackWarning(string message, IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "");

        void TrackMetric(string name, double value, IDictionary<string, string> properties = null,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string caller = "",
            [CallerFilePath] string filePath = "");

        /// <summary>
        /// Takes no properties and no caller info. The value comes first, followed by the operation
        /// name and the status.
        /// </summary>
        void TrackRequestMetric(double value, string operationName, string status);
    }
}
