/*
 * Input type with no members of its own; all behaviour comes from the external-source base class.
 */
using System;
using System.Collections.Concurrent;

namespace TwinCAT.Measurement.Engine
{
    internal class Input_MQTT : Input_ExternalSource
    {
        /// <summary>
        /// Accepts only an InputSource_MQTT source, then forwards all three arguments unchanged to
        /// the base constructor.
        /// </summary>
        internal Input_MQTT(Environment env, InputConfiguration_Base inputConfig, InputSource_MQTT inSource) : base(env, inputConfig, inSource) 
        {
        }

    }


}
