using System;
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// One processing pipeline hosted on an ADS port; its state follows the runtime and is reported
    /// through PipelineStatus.
    /// </summary>
    public interface IPipeline : IEngineObjectContainer
    {
        ushort Port { get; }
        /// <summary>
        /// Cycle time of the pipeline's task; the unit is set by the runtime.
        /// </summary>
        long CycleTime { get; }

        IInputMapping InputMapping { get; }

        /// <summary>
        /// Manually trigger one pipeline execute pass (if pipeline has no trigger and was started manually)
        /// </summary>
        void TriggerExecution();

        /// <summary>
        /// Calls Reset and remove all Modules
        /// </summary>
        void ClearSubMember(ICollection<IEngineMember> excludeList = null);

        /// <summary>
        /// Start and Run report success as a bool, while Stop, Break, Resume and Finish return
        /// nothing; check PipelineStatus afterwards.
        /// </summary>
        bool Start();
        bool Run();

        void Stop();

        /// <summary>
        /// forward controlCommand to internal runtime to break execute loop (result in ECSTOP)
        /// if pipeline status is not Started no command is send at all. Call Stop instead to be sure
        /// use Resume to undo this command. Pipeline state is entirely controlled via ADS communication
        /// </summary>
        /// <param name="timeout"></param>
        void Break(uint timeout = 1000);

        /// <summary>
        /// forward controlCommand to internal runtime to resume execute loop (result in ECSTART)
        /// if pipeline status is not Paused no command is send at all.
        /// </summary>
        /// <param name="timeout"></param>
        void Resume(uint timeout = 1000);

        /// <summary>
        /// forward controlCommand to internal runtime to leave execute loop (result in ECStop)
        /// this command will also wait for a responce on internal ads communication. After command engine will be ready to receive new
        /// configuration and start pipeline again. i.e. all files beloning to current configuration are freed. Also pipelines calling this command are not usable anymore. 
        /// </summary>
        /// <param name="timeout"></param>
        void Finish(uint timeout = 1000);

        /// <summary>
        /// Changes to this value are reported through PipelineStatusChanged, because Break and
        /// Resume do nothing outside Started or Paused.
        /// </summary>
        PipelineStatus PipelineStatus { get; }

        event EventHandler<ValueEventArgs<PipelineStatus>> PipelineStatusChanged;

        /// <summary>
        /// Registers the engine types the pipeline needs.
        /// </summary>
        void RegisterAllTypes();
    }
}
