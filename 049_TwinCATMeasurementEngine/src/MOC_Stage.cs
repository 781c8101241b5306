/*
 * Client-side content for a stage. It keeps the task, stage name, cycle time and context id,
 * taking the last two from a sampling context. It builds the creation payload from those two
 * values and asks the runtime client to create the stage. SetSamplingContext replaces both values
 * later.
 */
using System;
using System.Threading.Tasks;

namespace TwinCAT.Measurement.Engine
{
    using TwinCAT.Ads;
    using TwinCAT.Measurement.Server.Client;
    using Server = TwinCAT.Measurement.Server;

    internal class MOC_Stage : MeasurementObjectContent<Server.Client.Stage>
    {
        internal MOC_Stage(uint task, string stageName, SamplingContext samplingContext)
            : base(task)
        {
            this.StageName = stageName;
            this.CycleTime = samplingContext.CycleTime;
            // The context id is the sampling context's Mask. In the title the task is written in
            // lowercase hex without padding, so stage "Main" on task 0x1A gives "Main_x1a".
            this.ContextId = samplingContext.Mask;
            this.Title = $"{stageName}_x{this.Task:x}";
        }

        internal string StageName { get; private set; }

        internal long CycleTime { get; private set; }

        internal uint ContextId { get; private set; }

        /// <summary>
        /// The payload carries only the cycle time and context id; the task id and name travel on
        /// the indication built in Instanciate.
        /// </summary>
        private protected override Server.Client.Stage BuildCreationPayload(Environment env)
            => new Server.Client.Stage()
            {
                ContextId = this.ContextId,
                CycleTime = this.CycleTime,
            };

        private protected override Server.Client.ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            // The indication wraps the creation payload together with task id, stage name and the
            // initial state converted to its client form.
            var createStageIndication = new CreateStageIndication(this.CreationPayload)
            {
                TaskId = this.Task,
                Name = StageName,
                ObjectState = ObjectStateConverter.ToClientState(initialState),
            };
            return env.RuntimeClient.CreateStage(createStageIndication);
        }

        /// <summary>
        /// In Init the new cycle time and context id are only stored, so the object is created
        /// with them when it is created again; otherwise they are sent as a config update.
        /// </summary>
        internal void SetSamplingContext(SamplingContext samplingContext, Environment env)
        {
            this.CycleTime = samplingContext.CycleTime;
            this.ContextId = samplingContext.Mask;
            if (this.State == ObjectState.Init)
                return;

            this.UpdateConfig(env);
        }
    }
}
