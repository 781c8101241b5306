/*
 * Event arguments that map each pipeline invocation reason to a value. The params constructor
 * copies every pair into a new dictionary, so a reason given twice makes Dictionary.Add throw. The
 * two-argument constructor wraps one pair and delegates to the params constructor.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine
{
    internal class InvokePipelineArgs : EventArgs
    {
        internal Dictionary<PipelineInvokation, object> Arguments { get; }

        internal InvokePipelineArgs(params KeyValuePair<PipelineInvokation, object>[] args)
        {
            Arguments = new Dictionary<PipelineInvokation, object>();
            foreach (var item in args)
            {
                Arguments.Add(item.Key, item.Value);
            }
        }

        internal InvokePipelineArgs(PipelineInvokation reason, object value)
            : this(new KeyValuePair<PipelineInvokation, object>[] { new KeyValuePair<PipelineInvokation, object>(reason, value) })
        {

        }
    }
}
