/*
 * Holds the settings for one MQTT input source: broker host, port and topic, plus flags, timeout,
 * backoff and a system id that the MQTT content object copies into its handler payload. Two
 * configurations name the same target when host, port and topic all match; the other values are
 * not compared.
 */
using System;

namespace TwinCAT.Measurement.Engine
{
    using Server = TwinCAT.Measurement.Server.Client;

    public class InputSourceConfig_MQTT : InputSourceConfig_Base
    {
        /// <summary>
        /// The base title is built from host and port, so host "broker" on port 1883 gives
        /// "MQTT(broker:1883)".
        /// </summary>
        public InputSourceConfig_MQTT(long cycleTime, Server.Mqtt mqttConfig, uint flags, uint timeout, uint backoff, Guid systemId)
                : base($"MQTT({mqttConfig.Host}:{mqttConfig.TcpPort})", cycleTime)
        {
            MqttConfig = mqttConfig;
            Flags = flags;
            Timeout = timeout;
            Backoff = backoff;
            SystemId = systemId;
        }

        internal Server.Mqtt MqttConfig { get; private set; }
        internal uint Flags { get; private set; }
        internal uint Timeout { get; private set; }
        internal uint Backoff { get; private set; }
        internal Guid SystemId { get; private set; }

        protected override bool _EqualTarget(InputSourceConfig_Base config)
        {
            return config is InputSourceConfig_MQTT mqttConfig &&
                        EqualMqttTarget(mqttConfig.MqttConfig);
        }

        private bool EqualMqttTarget(Server.Mqtt mqtt)
        {
            return MqttConfig.Host == mqtt.Host &&
                        MqttConfig.TcpPort == mqtt.TcpPort &&
                        MqttConfig.Topic == mqtt.Topic;
        }
    }
}
