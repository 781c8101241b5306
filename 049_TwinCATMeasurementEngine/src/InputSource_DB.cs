/*
 * Client-side input source for a DB handler. It names itself from the configured NetId and Port
 * when no name is given, creates a MOC_InputSource_DB as its remote content, and builds each input
 * as an Input_DB bound to itself.
 */
using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Client side presentation of an remote InputHandler_DB
    /// </summary>
    internal class InputSource_DB : InputSource_Base<InputSourceConfig_DB>
    {

        internal InputSource_DB(Environment env, InputSourceConfig_DB config)
            : base(env, config)
        {
            if (string.IsNullOrEmpty(this.Name))
                this.Name = $"InputSource_DB_{this.Config.NetId}({ this.Config.Port})";
        }

        private protected override MeasurementObjectContent CreateMOC()
        {
            return new MOC_InputSource_DB(this.Config);
        }

        private protected override Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig)
        {
            return new Input_DB(this.Env, inputConfig, this);
        }
    }
}
