/*
 * Binds an ADS config to an input source: it names the source from NetId and Port when no name is
 * given, builds its measurement object content and creates Input_ADS inputs that refer back to it.
 */
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class InputSource_ADS : InputSource_Base<InputSourceConfig_ADS>
    {
        internal InputSource_ADS(Environment env, InputSourceConfig_ADS config) : base(env, config)
        {
            if (string.IsNullOrEmpty(Name))
            {
                Name = $"InputSource_ADS_{Config.NetId}({Config.Port})";
            }
        }
        private protected override MeasurementObjectContent CreateMOC()
        {
            return new MOC_InputSource_ADS(Config, 0u);
        }

        private protected override Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig)
        {
            return new Input_ADS(Env, inputConfig, this);
        }
    }
}
