using System;
using System.Threading;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class MOC_InputSource_StorageProvider : MOC_InputSource<StorageProviderHandler, InputSourceConfig_StorageProvider>, IMOC_InputSource_Frame
    {
        internal MOC_InputSource_StorageProvider(InputSourceConfig_StorageProvider config): base(config, config.MaxSamplesPerFrame)
        {
            // The title is fixed from the host and port given at construction.
            this.Title = $"StorageProviderHandler_{config.MqttConfig.Host}({config.MqttConfig.TcpPort})";
        }

        /// <summary>
        /// Set the specific configuration class variables
        /// </summary>
        /// <param name="config"></param>
        protected override void SetFromConfig(InputSourceConfig_StorageProvider config)
        {
            // Cycle time and maximum samples per frame are not copied here; the frame size reaches
            // the base through the constructor.
            this.MqttConfig = config.MqttConfig;
            this.Flags = config.Flags;
            this.Timeout = config.Timeout;
            this.Backoff = config.Backoff;
            this.Layout = config.Layout;
            this.OriginSystemId = config.OriginSystemId;
            this.OriginStreamTopic = config.OriginStreamTopic;
            this.StreamAlias = config.StreamAlias;
            this.StartTime = config.StartTime;
            this.EndTime = config.EndTime;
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
        /// The minimum time to the next command, can also be used to send storage requests / cyclic statusrequest to the storage provider configured
        /// </summary>
        internal uint Backoff { get; private set; }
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
        /// Build the payload for the object creation indication
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        private protected override StorageProviderHandler BuildCreationPayload(Environment env)
        {
            // Frame size and overflow are fixed at 1000; the samples per frame come from the base
            // FrameSamples.
            return new StorageProviderHandler()
            {
                MqttConfig = this.MqttConfig,
                Flags = this.Flags,
                Timeout = this.Timeout,
                Backoff = this.Backoff,
                MaxSamplesPerFrame = this.FrameSamples,
                MaxFrameSize = 1000,
                MaxFrameOverflow = 1000,
                Layout = this.Layout,
                OriginSystemId = this.OriginSystemId,
                OriginStreamTopic = this.OriginStreamTopic,
                StreamAlias = this.StreamAlias,
                StartTime = this.StartTime,
                EndTime = this.EndTime
            };
        }

        /// <summary>
        /// Create the object on one of the runtime instances
        /// </summary>
        /// <param name="env"></param>
        /// <param name="initialState"></param>
        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            CreateStorageProviderHandlerIndication createStorageProviderHandlerIndication = new CreateStorageProviderHandlerIndication(this.CreationPayload)
            {
                TaskId = 0,
                Name = this.Title,
                ObjectState = ObjectStateConverter.ToClientState(initialState)
            };
            return env.RuntimeClient.CreateStorageProviderHandler(createStorageProviderHandlerIndication);
        }

        /// <summary>
        /// Update the time range of the input source
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="env"></param>
        internal void UpdateTimeRange(long startTime, long endTime, Environment env)
        {
            // The time range is left unchanged while the object is running (state Op).
            if (this.State == ObjectState.Op)
            {
                return;
            }
            this.StartTime = startTime;
            this.EndTime = endTime;
            this.UpdateConfig(env);
        }

        /// <summary>
        /// Update the Mqtt broker configuration
        /// </summary>
        /// <param name="config"></param>
        /// <param name="env"></param>
        internal void UpdateMqttConfig(Server.Client.Mqtt config, Environment env)
        {
            // Broker configuration is left unchanged while running; the title keeps the original
            // host and port.
            if (this.State == ObjectState.Op)
            {
                return;
            }
            this.MqttConfig = config;
            this.UpdateConfig(env);
        }

    }
}
