using System;

namespace TwinCAT.Measurement.Engine
{
    internal class InputSource_StorageProvider: InputSource_Base<InputSourceConfig_StorageProvider>, IInputSource_StorageProvider, IHistoricalInputSource, IMqttInputSource
    {
        internal InputSource_StorageProvider(Environment env, InputSourceConfig_StorageProvider config): base(env, config)
        {
            // A null or empty name is replaced by one built from broker host and port.
            if (string.IsNullOrEmpty(this.Name))
            {
                this.Name = $"InputSource_StorageProvider_{this.Config.MqttConfig.Host}({this.Config.MqttConfig.TcpPort})";
            }
        }

        /// <summary>
        /// The configured start time of the measurement
        /// </summary>
        public long Starttime => (this.MOC as MOC_InputSource_StorageProvider)?.StartTime ?? long.MinValue;
        /// <summary>
        /// The configured end time of the measurement
        /// </summary>
        public long Endtime => (this.MOC as MOC_InputSource_StorageProvider)?.EndTime ?? long.MaxValue;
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
            return new MOC_InputSource_StorageProvider(this.Config);
        }

        /// <summary>
        /// Create a new input object, adding it to the input source
        /// </summary>
        /// <param name="inputConfig"></param>
        /// <returns></returns>
        private protected override Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig)
        {
            return new Input_StorageProvider(this.Env, inputConfig, this);
        }

        /// <summary>
        /// Update the time range
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public void UpdateTimeRange(long startTime, long endTime)
        {
            // Silently ignored if the content object is of another type or missing.
            if (this.MOC is MOC_InputSource_StorageProvider moc)
            {
                moc.UpdateTimeRange(startTime, endTime, this.Env);
            }
        }

        /// <summary>
        /// Update the Mqtt broker configuration
        /// </summary>
        /// <param name="config"></param>
        public void UpdateMqttConfig(Server.Client.Mqtt config)
        {
            if (this.MOC is MOC_InputSource_StorageProvider moc)
            {
                moc.UpdateMqttConfig(config, this.Env);
            }
        }
    }
}
