using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Configuration of the storage provider slave input source
    /// </summary>
    public class InputSourceConfig_StorageProviderSlave : InputSourceConfig_Base
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="title"></param>
        /// <param name="cycleTime"></param>
        /// <param name="mqttConfig"></param>
        /// <param name="flags"></param>
        /// <param name="timeout"></param>
        /// <param name="backoff"></param>
        /// <param name="maxSamplesPerFrame"></param>
        /// <param name="streamTopic"></param>
        /// <param name="resultTopic"></param>
        /// <param name="command"></param>
        public InputSourceConfig_StorageProviderSlave(string title, long cycleTime, Mqtt mqttConfig, uint flags, uint timeout, uint backoff, uint maxSamplesPerFrame,
            string streamTopic, string resultTopic, string command) : base(title, cycleTime)
        {
            this.MqttConfig = mqttConfig;
            this.Flags = flags;
            this.Timeout = timeout;
            this.Backoff = backoff;
            this.MaxSamplesPerFrame = maxSamplesPerFrame;
            this.StreamTopic = streamTopic;
            this.ResultTopic = resultTopic;
            this.Command = command;
        }

        /// <summary>
        /// Mqtt broker configuration
        /// </summary>
        internal Server.Client.Mqtt MqttConfig { get; private set; }
        /// <summary>
        /// Handler flags
        /// </summary>
        internal uint Flags { get; private set; }
        /// <summary>
        /// Timeout specifying how long the handler will send commands before declaring itself as failed
        /// </summary>
        internal uint Timeout { get; private set; }
        /// <summary>
        /// The minimum time to the next command, can also be used to send storage requests / cyclic statusrequest
        /// </summary>
        internal uint Backoff { get; private set; }
        /// <summary>
        /// Maximum number of samples per measurement frame
        /// </summary>
        internal uint MaxSamplesPerFrame { get; private set; }
        /// <summary>
        /// Append tag to stream topic to form the topics on which the parameter and measurement data packages are published
        /// </summary>
        internal string StreamTopic { get; private set; }
        /// <summary>
        /// Append tag to result topic to form the topic on which any results will be published
        /// </summary>
        internal string ResultTopic { get; private set; }
        /// <summary>
        /// The command to be sent to the scope, e.g. start, stop, getStatus
        /// </summary>
        internal string Command { get; private set; }

        /// <summary>
        /// Compare target equality
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        protected override bool _EqualTarget(InputSourceConfig_Base config)
        {
            // Only broker target, cycle time, result topic and command decide equality; flags,
            // timeout, backoff, frame size and stream topic are ignored.
            if (config is InputSourceConfig_StorageProviderSlave slaveConfig)
            {
                if (!EqualMqttTarget(slaveConfig.MqttConfig))
                {
                    return false;
                }
                if (this.CycleTime != slaveConfig.CycleTime)
                {
                    return false;
                }
                if (this.ResultTopic != slaveConfig.ResultTopic)
                {
                    return false;
                }
                if (this.Command != slaveConfig.Command)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares host, port and topic only. Both configurations must carry a non-null broker
        /// configuration, otherwise this throws.
        /// </summary>
        private bool EqualMqttTarget(Server.Client.Mqtt mqtt)
        {
            return this.MqttConfig.Host == mqtt.Host && this.MqttConfig.TcpPort == mqtt.TcpPort && this.MqttConfig.Topic == mqtt.Topic;
        }
    }
}
