/*
 * Input type with no members of its own; all behaviour comes from the external-source base class.
 */
using System;
using System.Collections.Concurrent;

namespace TwinCAT.Measurement.Engine
{
    internal class Input_OPC : Input_ExternalSource
    {
        /// <summary>
        /// Accepts only an InputSource_OPC source, then forwards all three arguments unchanged to
        /// the base constructor.
        /// </summary>
        internal Input_OPC(Environment env, InputConfiguration_Base inputConfig, InputSource_OPC inSource) : base(env, inputConfig, inSource) 
        {
        }

    }


}
