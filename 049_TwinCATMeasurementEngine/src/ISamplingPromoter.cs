/*
 * Carries a settable sampling context and a set of linked data contexts, each with its own change
 * event so that dependents can follow updates.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine
{
    internal interface ISamplingPromoter
    {
        SamplingContext SamplingContext { get; set; }

        event EventHandler<ValueEventArgs<SamplingContext>> SamplingContextChanged;

        IEnumerable<IDataContext> LinkedContexts { get; }

        event System.EventHandler LinkedContextsChanged;
    }
}
