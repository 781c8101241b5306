/*
 * Configuration for an OPC UA input source: a title and cycle time chosen by the caller, plus the
 * OPC UA connection settings that the OPC content object copies into its handler payload.
 */
namespace TwinCAT.Measurement.Engine
{
    using Server = TwinCAT.Measurement.Server.Client;

    public class InputSourceConfig_OPC : InputSourceConfig_Base
    {
        public InputSourceConfig_OPC(string title, long cycleTime, Server.OpcUa opcUaConfig)
                : base(title, cycleTime)
        {
            OpcUaConfig = opcUaConfig;
        }

        public Server.OpcUa OpcUaConfig { get; private set; }

        /// <summary>
        /// The type test rejects any configuration that is not an OPC one before the settings are
        /// compared.
        /// </summary>
        protected override bool _EqualTarget(InputSourceConfig_Base config)
        {
            return config is InputSourceConfig_OPC opcConfig &&
                        EqualOpcUaConfig(opcConfig.OpcUaConfig);
        }

        private bool EqualOpcUaConfig(Server.OpcUa opcUa)
        {
            return false;
        }
    }
}
