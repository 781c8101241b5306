using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Content object of a storage provider slave; the configured maximum samples per frame becomes
    /// the base frame size.
    /// </summary>
    internal class MOC_InputSource_StorageProviderSlave : MOC_InputSource<StorageProviderSlaveHandler, InputSourceConfig_StorageProviderSlave>, IMOC_InputSource_Frame
    {
        internal MOC_InputSource_StorageProviderSlave(InputSourceConfig_StorageProviderSlave config): base(config, config.MaxSamplesPerFrame)
        {
            // MqttConfig is read here after the base constructor, which must already have filled
            // it through SetFromConfig.
            this.Title = $"StorageProviderSlaveHandler_{this.MqttConfig.Host}({this.MqttConfig.TcpPort})";
        }

        /// <summary>
        /// Set the specific configuration class variables
        /// </summary>
        /// <param name="config"></param>
        protected override void SetFromConfig(InputSourceConfig_StorageProviderSlave config)
        {
            // MaxSamplesPerFrame is not copied here; it reaches the base through the constructor
            // argument instead.
            this.MqttConfig = config.MqttConfig;
            this.Flags = config.Flags;
            this.Timeout = config.Timeout;
            this.Backoff = config.Backoff;
            this.CycleTime = config.CycleTime;
            this.StreamTopic = config.StreamTopic;
            this.ResultTopic = config.ResultTopic;
            this.Command = config.Command;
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
        /// The minimum time to the next command, can also be used to send storage requests / cyclic statusrequest to the scope configured
        /// </summary>
        internal uint Backoff { get; private set; }
        /// <summary>
        /// The cycle time
        /// </summary>
        internal long CycleTime { get; private set; }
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
        /// Build the payload for the object creation indication
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        private protected override StorageProviderSlaveHandler BuildCreationPayload(Environment env)
        {
            // Frame size and frame overflow are fixed at 1000 whatever the configured samples per
            // frame.
            return new StorageProviderSlaveHandler()
            {
                MqttConfig = this.MqttConfig,
                Flags = this.Flags,
                Timeout = this.Timeout,
                Backoff = this.Backoff,
                MaxSamplesPerFrame = this.FrameSamples,
                MaxFrameSize = 1000,
                MaxFrameOverflow = 1000,
                CycleTime = this.CycleTime,
                StreamTopic = this.StreamTopic,
                ResultTopic = this.ResultTopic,
                Command = this.Command
            };
        }

        /// <summary>
        /// Create the object on one of the runtime instances
        /// </summary>
        /// <param name="env"></param>
        /// <param name="initialState"></param>
        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            CreateStorageProviderSlaveHandlerIndication createStorageProviderHandlerIndication = new CreateStorageProviderSlaveHandlerIndication(this.CreationPayload)
            {
                TaskId = 0,
                Name = this.Title,
                ObjectState = ObjectStateConverter.ToClientState(initialState)
            };
            return env.RuntimeClient.CreateStorageProviderSlaveHandler(createStorageProviderHandlerIndication);
        }

        /// <summary>
        /// Update the Mqtt broker configuration
        /// </summary>
        /// <param name="config"></param>
        /// <param name="env"></param>
        internal void UpdateMqttConfig(Server.Client.Mqtt config, Environment env)
        {
            // Broker settings cannot change while running; the call returns without effect in
            // state Op.
            if (this.State == ObjectState.Op)
            {
                return;
            }
            // The title built at construction still names the previous host and port after this
            // update.
            this.MqttConfig = config;
            this.UpdateConfig(env);
        }
    }
}
