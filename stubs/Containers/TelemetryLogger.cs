// Stand-in for the container telemetry (Geneva) library: ITelemetryLogger<T> writes each trace,
// event, exception and metric as a log line through Microsoft.Extensions.Logging.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.CloudAI.Containers.Monitoring;
using Newtonsoft.Json;

namespace Microsoft.CloudAI.Containers.Diagnostics
{
    public interface ITelemetryLogger<T>
    {
        void TrackTrace(string message, LogLevel level, IDictionary<string, string> properties, string correlationId);

        void TrackEvent(string eventName, IDictionary<string, string> properties, IDictionary<string, double> metrics, string correlationId);

        void TrackException(Exception exception, IDictionary<string, string> properties, IDictionary<string, double> metrics, string correlationId);

        void TrackMetric(string name, double value, IDictionary<string, string> properties, string correlationId);
    }

    /// <summary>
    /// Holds the serializer settings of the properties written with each entry.
    /// </summary>
    public class GenevaTelemetryLogger
    {
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings();

        protected static string Serialize(object value) => JsonConvert.SerializeObject(value, SerializerSettings);
    }

    public class GenevaTelemetryLogger<T> : GenevaTelemetryLogger, ITelemetryLogger<T>
    {
        private readonly ILogger<T> logger;

        public GenevaTelemetryLogger(ILogger<T> logger)
        {
            this.logger = logger;
        }

        public void TrackTrace(string message, LogLevel level, IDictionary<string, string> properties, string correlationId)
        {
            this.logger.Log(level, "{Message} {Properties}", message, Serialize(properties));
        }

        public void TrackEvent(string eventName, IDictionary<string, string> properties, IDictionary<string, double> metrics, string correlationId)
        {
            this.logger.LogInformation("Event {EventName} {Properties} {Metrics}", eventName, Serialize(properties), Serialize(metrics));
        }

        public void TrackException(Exception exception, IDictionary<string, string> properties, IDictionary<string, double> metrics, string correlationId)
        {
            this.logger.LogError(exception, "Exception {Properties}", Serialize(properties));
        }

        public void TrackMetric(string name, double value, IDictionary<string, string> properties, string correlationId)
        {
            this.logger.LogInformation("Metric {MetricName}={MetricValue} {Properties}", name, value, Serialize(properties));
        }
    }

    public static class ContainerLoggingExtensions
    {
        public static IServiceCollection AddTelemetryLogger(this IServiceCollection services, IConfiguration configuration)
        {
            return services.AddSingleton(typeof(ITelemetryLogger<>), typeof(GenevaTelemetryLogger<>));
        }

        public static IServiceCollection AddMonitoringLogger(this IServiceCollection services, IConfiguration configuration)
        {
            return services.AddSingleton<IMonitoringLogger, MonitoringLogger>();
        }
    }
}
