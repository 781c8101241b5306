/*
 * Adapts MQTTnet's logger interface so that library log output is raised as TraceMessageReceived
 * events, each carrying this program's Severity and already formatted text.
 */
using Logging;
using MQTTnet.Diagnostics.Logger;
using System;

namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    internal class TcIoTServerTraceLogger : IMqttNetLogger
    {
        public event EventHandler<TcIotServerTraceEventArgs>? TraceMessageReceived;

        /// <summary>
        /// Always reports enabled, so no filtering happens at the MQTTnet side.
        /// </summary>
        public bool IsEnabled => true;

        public void Publish(MqttNetLogLevel logLevel, string source, string message, object[]? parameters, Exception? ex)
        {
            // A level outside the four cases below leaves severity at the enum's default value.
            Severity severity = default;
            switch (logLevel)
            {
                case MqttNetLogLevel.Verbose:
                    severity = Severity.Verbose;
                    break;
                case MqttNetLogLevel.Info:
                    severity = Severity.Information;
                    break;
                case MqttNetLogLevel.Warning:
                    severity = Severity.Warning;
                    break;
                case MqttNetLogLevel.Error:
                    severity = Severity.Error;
                    break;
            }

            // Placeholders are filled only when parameters exist, so a message that has braces but
            // no parameters passes unchanged and never reaches string.Format.
            if (parameters != null && parameters.Length > 0)
            {
                message = string.Format(message, parameters);
            }


            OnTraceMessageReceived(severity, message);
        }

        protected void OnTraceMessageReceived(Severity severity, string message)
        {
            TraceMessageReceived?.Invoke(this, new TcIotServerTraceEventArgs(severity, message));
        }
    }
}
