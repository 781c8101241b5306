/*
 * Implements the MQTTnet logger interface as a sink that reports itself enabled but discards every
 * log entry it receives.
 */
using System;
using MQTTnet.Diagnostics.Logger;

using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.MQTT
{
    public class DebugMqttLogger : IMqttNetLogger
    {
        public bool IsEnabled { get; } = true;

        public void Publish(MqttNetLogLevel logLevel, string source, string message, object[] parameters, Exception exception)
        {
        }
    }
}
