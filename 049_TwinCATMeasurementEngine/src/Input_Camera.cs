/*
 * Ties a camera input source to the external-source input; the constructor only forwards its
 * arguments to the base class.
 */
using System;
namespace TwinCAT.Measurement.Engine
{
    internal class Input_Camera : Input_ExternalSource
    {
        internal Input_Camera(Environment env, InputConfiguration_Base inputConfig, InputSource_Camera inSource) : base(env, inputConfig, inSource)
        {
        }
    }
}
