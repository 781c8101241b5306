using System;
using System.Threading;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Content object of a scope file source; the base is given a frame size of 1024 samples.
    /// </summary>
    internal class MOC_InputSource_ScopeFile : MOC_InputSource<SvdHandler, InputSourceConfig_ScopeFile>, IMOC_InputSource_Frame
    {
        internal MOC_InputSource_ScopeFile(InputSourceConfig_ScopeFile config): base(config, 1024)
        {
        }

        /// <summary>
        /// Set the specific configuration class variables
        /// </summary>
        /// <param name="config"></param>
        protected override void SetFromConfig(InputSourceConfig_ScopeFile config)
        {
            this.FilePath = config.FilePath;
            this.SvdFlags = config.SvdFlags;
            this.CycleTime = config.CycleTime;
            this.StartIndex = config.StartIndex;
            this.EndIndex = config.EndIndex;
        }

        /// <summary>
        /// File path of the scope file
        /// </summary>
        internal string FilePath { get; private set; }
        /// <summary>
        /// Scope file flags
        /// </summary>
        internal uint SvdFlags { get; private set; }
        /// <summary>
        /// The cycle time of the scope file (time between samples)
        /// </summary>
        internal long CycleTime { get; private set; }
        /// <summary>
        /// The start time of the measurement - the start index of the samples in the scope file
        /// </summary>
        internal long StartIndex { get; private set; }
        /// <summary>
        /// The end time of the measurement - the end index of the samples in the scope file
        /// </summary>
        internal long EndIndex { get; private set; }

        /// <summary>
        /// Build the payload for the object creation indication
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        private protected override SvdHandler BuildCreationPayload(Environment env)
        {
            // The handler talks to the session AMS address with a fixed 5000 timeout; the frame
            // size comes from the base as FrameSamples.
            return new SvdHandler()
            {
                Address = env.SessionAmsAddress,
                Timeout = 5000,
                FilePath = this.FilePath,
                SvdFlags = this.SvdFlags,
                CycleTime = this.CycleTime,
                StartIndex = this.StartIndex,
                EndIndex = this.EndIndex,
                SamplesPerFrame = this.FrameSamples
            };
        }

        /// <summary>
        /// Create the object on one of the runtime instances
        /// </summary>
        /// <param name="env"></param>
        /// <param name="initialState"></param>
        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            // Task id 0 and the content title are sent with every creation request; the initial
            // state is converted to the client representation.
            CreateSvdHandlerIndication createSvdHandlerIndication = new CreateSvdHandlerIndication(this.CreationPayload)
            {
                TaskId = 0,
                Name = this.Title,
                ObjectState = ObjectStateConverter.ToClientState(initialState)
            };
            return env.RuntimeClient.CreateSvdHandler(createSvdHandlerIndication);
        }

        /// <summary>
        /// Update the time range of the scope file input source 
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="env"></param>
        internal void UpdateTimeRange(long startTime, long endTime, Environment env)
        {
            // A running object keeps its range: the update is dropped without error while the
            // state is Op.
            if (this.State == ObjectState.Op)
            {
                return;
            }
            // Both ends are stored before UpdateConfig, so the pushed configuration carries the
            // new range as a pair. No check is made that start precedes end.
            this.StartIndex = startTime;
            this.EndIndex = endTime;
            this.UpdateConfig(env);
        }


    }
}
