/*
 * Implements an OPC UA input source on the same pattern as the MQTT one. The source creates a
 * MOC_InputSource_OPC content object and Input_OPC inputs bound to itself. The content object
 * wraps the OPC UA settings in an OpcUaHandler payload and has the runtime client create it.
 * Unlike the MQTT variant, nothing here lets the settings change after construction.
 */
namespace TwinCAT.Measurement.Engine
{
    using TwinCAT.Measurement.Server.Client;

    internal class InputSource_OPC : InputSource_Base<InputSourceConfig_OPC>
    {
        internal InputSource_OPC(Environment env, InputSourceConfig_OPC config) :
            base(env, config)
        {
            // Only when no name was given does the name fall back to the endpoint followed by the
            // literal suffix "(xy)".
            if (string.IsNullOrEmpty(Name))
                Name = "InputSource_OPC_" + Config.OpcUaConfig.EndPoint + "(xy)";
        }

        private protected override MeasurementObjectContent CreateMOC()
        {
            return new MOC_InputSource_OPC(Config);
        }

        private protected override Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig)
        {
            return new Input_OPC(Env, inputConfig, this);
        }
    }

    internal class MOC_InputSource_OPC : MOC_InputSource<OpcUaHandler, InputSourceConfig_OPC>
    {
        internal MOC_InputSource_OPC(InputSourceConfig_OPC config) : base(config, 0)
        {
            Title = "OPCHandler_" + OpcUaConfig.EndPoint + "(xy)";
        }
        protected override void SetFromConfig(InputSourceConfig_OPC config)
        {
            OpcUaConfig = config.OpcUaConfig;
        }

        internal OpcUa OpcUaConfig { get; private set; }

        private protected override OpcUaHandler BuildCreationPayload(Environment env)
        {
            // Read and write cycle times are fixed at 1000 rather than taken from the configured
            // cycle time, and the notification settings start as a new default Notification.
            return new OpcUaHandler
            {
                ReadCycleTime = 1000,
                WriteCycleTime = 1000,
                OpcUaNotification = new Notification(),
                OpcUaConfig = OpcUaConfig
            };
        }

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var create = new CreateOpcUaHandlerIndication(CreationPayload)
            {
                TaskId = 0,  // has no rt-task-id 
                Name = Title,
                ObjectState = initialState.ToClientState()
            };


            return env.RuntimeClient.CreateOpcHandler(create);
        }
    }
}
