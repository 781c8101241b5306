/*
 * Content object for an analytics file reader at the runtime. It copies the path, cycle time and
 * index range from the config and starts with 1024 samples per frame. The file-handler payload is
 * built from these values. The frame size and the index range can change later, and each change
 * calls UpdateConfig to reconfigure the runtime object.
 */
using System;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;
using TwinCAT.Measurement.Engine;
namespace TwinCAT.Measurement.Engine
{
    internal class MOC_InputSource_AnalyticsFile : MOC_InputSource<AlyFileHandler, InputSourceConfig_AnalyticsFile>, IMOC_InputSource_Frame
    {
        const uint READ_SIZE = 8192;
        internal MOC_InputSource_AnalyticsFile(InputSourceConfig_AnalyticsFile config) : base(config, 1024)  
        {
            // FilePath is already set here because the base constructor ran SetFromConfig before
            // this body.
            Title = "AnalyticsFileHandler_" + FilePath;
        }
        protected override void SetFromConfig(InputSourceConfig_AnalyticsFile config)
        {
            FilePath = config.FilePath;
            CycleTime = config.CycleTime;
            StartIndex = config.StartIndex;
            EndIndex = config.EndIndex;
        }

        internal string FilePath { get; private set; }
        internal long CycleTime { get; private set; }

        internal long StartIndex { get; private set; }
        internal long EndIndex { get; private set; }

        private protected override AlyFileHandler BuildCreationPayload(Environment env)
        {
            // SampleCnt is read from FrameSamples when the payload is built, so it reflects the
            // latest UpdateSamplesPerFrame value.
            return new AlyFileHandler()
            {
                Timeout = 5000,
                StartIndex = StartIndex,
                EndIndex = EndIndex,
                SampleCnt = FrameSamples,
                ReadSize = READ_SIZE,
                Path = FilePath
            };
        }

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var creationInd = new CreateAlyFileHandlerIndication(CreationPayload)
            {
                TaskId = 0,
                Name = Title,
                ObjectState = initialState.ToClientState()
            };
            return env.RuntimeClient.CreateAlyFileHandler(creationInd);
        }

        /// <summary>
        /// Ignored while the handler is in Op. Otherwise both bounds are replaced together before
        /// UpdateConfig runs. The owning source reads them back as Starttime and Endtime.
        /// </summary>
        internal void UpdateTimeRange(long startTime, long endTime, Environment env)
        {
            if (State == ObjectState.Op)
            {
                return;
            }
            StartIndex = startTime;
            EndIndex = endTime;
            UpdateConfig(env);
        }
    }
}
