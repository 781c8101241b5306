using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Configuration of the storage provider input source
    /// </summary>
    public class InputSourceConfig_StorageProvider : InputSourceConfig_Base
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
        /// <param name="layout"></param>
        /// <param name="originSystemId"></param>
        /// <param name="originStreamTopic"></param>
        /// <param name="streamAlias"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public InputSourceConfig_StorageProvider(string title, long cycleTime, Mqtt mqttConfig, uint flags, uint timeout, uint backoff, uint maxSamplesPerFrame,
            Guid layout, Guid originSystemId, string originStreamTopic, string streamAlias, long startTime, long endTime) : base(title, cycleTime)
        {
            this.MqttConfig = mqttConfig;
            this.Flags = flags;
            this.Timeout = timeout;
            this.Backoff = backoff;
            this.MaxSamplesPerFrame = maxSamplesPerFrame;
            this.Layout = layout;
            this.OriginSystemId = originSystemId;
            this.OriginStreamTopic = originStreamTopic;
            this.StreamAlias = streamAlias;
            this.StartTime = startTime;
            this.EndTime = endTime;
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
        /// Specifying how long the handler will send commands before declaring itself as failed
        /// </summary>
        internal uint Timeout { get; private set; }
        /// <summary>
        /// The minimum time to the next command, can also be used to send storage requests / cyclic statusrequest to the storage provider configured
        /// </summary>
        internal uint Backoff { get; private set; }
        /// <summary>
        /// Maximum number of samples per packet exchanged with the storage provider
        /// </summary>
        internal uint MaxSamplesPerFrame { get; private set; }
        /// <summary>
        /// Layout ID describing the binary content of the sample data packages
        /// </summary>
        internal Guid Layout { get; private set; }
        /// <summary>
        /// The GUID of the system that is the owner of the stream
        /// </summary>
        internal Guid OriginSystemId { get; private set; }
        /// <summary>
        /// The topic on which stream data is published, appended by suffix
        /// </summary>
        internal string OriginStreamTopic { get; private set; }
        /// <summary>
        /// Alias used to form the full local topic on which the data will be published
        /// </summary>
        internal string StreamAlias { get; private set; }
        /// <summary>
        /// Start time of the time range to be queried
        /// </summary>
        internal long StartTime { get; private set; }
        /// <summary>
        /// End time of the time range to be queried
        /// </summary>
        internal long EndTime { get; private set; }

        /// <summary>
        /// Compare target equality
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        protected override bool _EqualTarget(InputSourceConfig_Base config)
        {
            // Equality covers broker target, layout, origin, alias and time range; flags, timeout,
            // backoff, frame size and cycle time are ignored.
            if (config is InputSourceConfig_StorageProvider sp)
            {
                if (!EqualMqttTarget(sp.MqttConfig))
                {
                    return false;
                }
                if (this.Layout != sp.Layout)
                {
                    return false;
                }
                if (this.OriginSystemId != sp.OriginSystemId)
                {
                    return false;
                }
                if (this.OriginStreamTopic != sp.OriginStreamTopic)
                {
                    return false;
                }
                if (this.StreamAlias != sp.StreamAlias)
                {
                    return false;
                }
                if (this.StartTime != sp.StartTime)
                {
                    return false;
                }
                if (this.EndTime != sp.EndTime)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares host, port and topic only; both broker configurations must be non-null.
        /// </summary>
        private bool EqualMqttTarget(Server.Client.Mqtt mqtt)
        {
            return this.MqttConfig.Host == mqtt.Host && this.MqttConfig.TcpPort == mqtt.TcpPort && this.MqttConfig.Topic == mqtt.Topic;
        }
    }
}
