/*
 * Lets an object ask its pipeline to act by raising the PipelineInvoke event with a
 * PipelineInvokation reason, such as Reset or WriteParameter, and an optional value.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine
{
    internal enum PipelineInvokation
    {
        Reset,
        GetCallbacks,
        InvokeCallback,
        WriteParameter,
        GetAcquisition
    }
    internal interface IPipelineInvoker
    {
        event EventHandler<InvokePipelineArgs> PipelineInvoke;

        /// <summary>
        /// Reverse Functionality which will invoke the pipeline via event
        /// </summary>
        void InvokePipeline(PipelineInvokation reason, object value = null);
        /// <summary>
        /// Batches several requests into one call; each pair couples a reason with its value.
        /// </summary>
        void InvokePipeline(params KeyValuePair<PipelineInvokation, object>[] args);
        uint Id { get; }

        bool Implement_Reset { get; }
    }
}
