/*
 * A container that creates one data context per sampling, lists those contexts and their statuses,
 * reports running and used state, and raises InputsChanged.
 */
using System;
using System.Collections.Generic;
namespace TwinCAT.Measurement.Engine
{
    public interface ISource_Base : IEngineContainer
    {
        IEnumerable<IDataContext> DataContexts { get; }

        IDataContext CreateContext(DataSampling sampling);

        event EventHandler<ContentChangedEventArgs> InputsChanged;

        bool IsRunning { get; }

        bool IsUsed { get; }

        IEnumerable<DataContextStatusInfo> GetDataContextStatuses();
    }
}
