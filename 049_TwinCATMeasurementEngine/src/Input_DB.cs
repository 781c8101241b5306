/*
 * Declares an input type with no behaviour of its own; its constructor hands the environment,
 * configuration and InputSource_DB source straight to Input_ExternalSource.
 */
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class Input_DB : Input_ExternalSource
    {
        internal Input_DB(
                        Environment env,
                        InputConfiguration_Base inputConfig,
                        InputSource_DB inSource
                        ) : base(env, inputConfig, inSource)
        {

        }


    }
}
