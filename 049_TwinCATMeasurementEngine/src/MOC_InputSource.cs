/*
 * Runtime content object shared by input-source handlers. A derived class copies its settings from
 * a typed config, and the base keeps the samples per frame. A change of either the frame size or
 * the config calls UpdateConfig to reconfigure the runtime object. Error and status reads go to
 * the runtime client only once the object has a nonzero Id; before that they return defaults.
 */
using System;
using TwinCAT.Measurement.Server.Client;
namespace TwinCAT.Measurement.Engine
{
    internal interface IMOC_InputSource_Frame
    {
        void UpdateSamplesPerFrame(uint samples, Environment env);
    }

    internal abstract class MOC_InputSource<TPayload, TConfig> : MeasurementObjectContent<TPayload>, IMOC_InputSource<TConfig>, IMOC_StreamStatus
                where TPayload : IPayloadContent
                where TConfig : InputSourceConfig_Base
    {
        protected abstract void SetFromConfig(TConfig config);
        /// <summary>
        /// SetFromConfig runs inside this base constructor, before any derived constructor body.
        /// Overrides must therefore rely only on the config and not on state set in a derived
        /// constructor.
        /// </summary>
        protected MOC_InputSource(TConfig config, uint frameSamples = 0) : base(0)
        {
            SetFromConfig(config);
            FrameSamples = frameSamples;
        }

        public uint FrameSamples { get; private set; }
        public void UpdateSamplesPerFrame(uint samples, Environment env)
        {
            if (FrameSamples != samples)
            {
                FrameSamples = samples;
                UpdateConfig(env);
            }
        }

        public int ReadError(Environment env)
        {
            if (Id != 0)
            {
                return env.RuntimeClient.ReadObjectError(Id);
            }
            return 0;
        }
        public StreamStatus ReadStreamStatus(Environment env)
        {
            if (Id != 0)
            {
                return env.RuntimeClient.ReadHandlerStatus(Id);
            }
            return default(StreamStatus);
        }

        public void Update(Environment env, TConfig config)
        {
            SetFromConfig(config);
            UpdateConfig(env);
        }
    }
}
