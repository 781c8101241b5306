/*
 * Ties an ADS input source to the external-source input; the constructor only forwards its
 * arguments to the base class.
 */
using System;

namespace TwinCAT.Measurement.Engine
{
    internal class Input_ADS : Input_ExternalSource
    {
        internal Input_ADS(Environment env, InputConfiguration_Base inputConfig, InputSource_ADS inSource): base(env, inputConfig, inSource)
        {
        }
    }
}
