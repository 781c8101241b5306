/*
 * Implements an MQTT input source together with the content object that represents it in the
 * runtime. The source builds a MOC_InputSource_MQTT from its config and creates Input_MQTT inputs
 * that point back at it. The content object copies the config values, builds a MqttHandler payload
 * from them and asks the runtime client to create the handler. Broker settings can be replaced
 * later, but the replacement is ignored while the handler is in Op state.
 */
namespace TwinCAT.Measurement.Engine
{
    using Server = TwinCAT.Measurement.Server.Client;

    internal class InputSource_MQTT : InputSource_Base<InputSourceConfig_MQTT>, IInputSource_MQTT
    {
        internal InputSource_MQTT(Environment env, InputSourceConfig_MQTT config) :
            base(env, config)
        {
            // A name that is already set is kept; otherwise one is derived from host and port,
            // e.g. host "broker" on port 1883 gives "InputSource_MQTT_broker(1883)".
            if (string.IsNullOrEmpty(Name))
                Name = $"InputSource_MQTT_{Config.MqttConfig.Host}({Config.MqttConfig.TcpPort})";
        }

        private protected override MeasurementObjectContent CreateMOC()
        {
            return new MOC_InputSource_MQTT(Config);
        }

        private protected override Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig)
        {
            return new Input_MQTT(Env, inputConfig, this);
        }
        
        public void UpdateMqttConfig(Server.Mqtt mqtt)
        {
            // If the content object is not the MQTT kind, the update is dropped without notice.
            if (MOC is MOC_InputSource_MQTT moc_mqtt)
            {
                moc_mqtt.UpdateMqttConfig(mqtt, Env);
            }
        }
    }

    internal class MOC_InputSource_MQTT : MOC_InputSource<Server.MqttHandler, InputSourceConfig_MQTT>
    {
        internal MOC_InputSource_MQTT(InputSourceConfig_MQTT config) : base(config, 0)
        {
            Title = $"MQTTHandler_{MqttConfig.Host}({MqttConfig.TcpPort})";
        }

        protected override void SetFromConfig(InputSourceConfig_MQTT config)
        {
            MqttConfig = config.MqttConfig;
            Flags = config.Flags;
            Timeout = config.Timeout;
            Backoff = config.Backoff;
            SystemId = config.SystemId;
        }

        internal Server.Mqtt MqttConfig { get; private set; }
        internal uint Flags { get; private set; }
        internal uint Timeout { get; private set; }
        internal uint Backoff { get; private set; }
        internal System.Guid SystemId { get; private set; }
        private protected override Server.MqttHandler BuildCreationPayload(Environment env)
        {
            return new Server.MqttHandler
            {
                MqttConfig = MqttConfig,
                Flags = Flags,
                Timeout = Timeout,
                Backoff = Backoff,
                SystemId = SystemId,
            };
        }

        private protected override Server.ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            // The handler is created under Title with task id 0 and the requested initial state,
            // and CreationPayload supplies its content.
            var create = new Server.CreateMqttHandlerIndication(CreationPayload)
            {
                TaskId = 0,  // has no rt-task-id 
                Name = Title,
                ObjectState = initialState.ToClientState()
            };
            

            return env.RuntimeClient.CreateMqttHandler(create);
        }

        internal void UpdateMqttConfig(Server.Mqtt config, Environment env)
        {
            // Requests made while the handler is operational are ignored. Otherwise only the
            // broker settings are replaced, flags, timeout, backoff and system id keep their
            // values, and UpdateConfig pushes the change.
            if (State == ObjectState.Op)
                return;

            MqttConfig = config;
            UpdateConfig(env);
        }

    }

}
