/*
 * Input for an analytics-file source; it forwards environment, input configuration and source to
 * its external-source base unchanged.
 */
using System;
using TwinCAT.Ads;

namespace TwinCAT.Measurement.Engine
{
    class Input_AnalyticsFile : Input_ExternalSource
    {
        internal Input_AnalyticsFile(Environment env, InputConfiguration_Base inputConfig, InputSource_AnalyticsFile inSource)
            : base(env, inputConfig, inSource)
        {
        }
    }
}
