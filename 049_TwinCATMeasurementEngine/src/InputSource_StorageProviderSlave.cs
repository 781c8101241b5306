using System;

namespace TwinCAT.Measurement.Engine
{
    internal class InputSource_StorageProviderSlave: InputSource_Base<InputSourceConfig_StorageProviderSlave>, IInputSource_StorageProviderSlave, IMqttInputSource
    {
        internal InputSource_StorageProviderSlave(Environment env, InputSourceConfig_StorageProviderSlave config): base(env, config)
        {
            if (string.IsNullOrEmpty(this.Name))
            {
                // The default name is built from broker host and port, e.g. host "broker" and port
                // 1883 give "InputSource_StorageProviderSlave_broker(1883)".
                this.Name = $"InputSource_StorageProviderSlave_{this.Config.MqttConfig.Host}({this.Config.MqttConfig.TcpPort})";
            }
        }

        /// <summary>
        /// Default frame samples equal the maximum frame samples
        /// </summary>
        protected override uint DefaultFrameSamples => this.Config.MaxSamplesPerFrame;

        /// <summary>
        /// Maximum frame samples equal the frame size configured
        /// </summary>
        protected override uint MaxFrameSamples => this.Config.MaxSamplesPerFrame;

        /// <summary>
        /// Instanciate the underlying measurement object content object
        /// </summary>
        /// <returns></returns>
        private protected override MeasurementObjectContent CreateMOC()
        {
            return new MOC_InputSource_StorageProviderSlave(this.Config);
        }

        /// <summary>
        /// Create a new input object, adding it to the input source
        /// </summary>
        /// <param name="inputConfig"></param>
        /// <returns></returns>
        private protected override Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig)
        {
            return new Input_StorageProviderSlave(this.Env, inputConfig, this);
        }

        /// <summary>
        /// Update the Mqtt broker configuration
        /// </summary>
        /// <param name="config"></param>
        public void UpdateMqttConfig(Server.Client.Mqtt config)
        {
            if (this.MOC is MOC_InputSource_StorageProviderSlave moc)
            {
                moc.UpdateMqttConfig(config, this.Env);
            }
        }
    }
}
