using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.Helper
{
    // The members the rule engine (041 RuleEngineInstance) calls on the storage handle.
    public partial interface IStorageHandle
    {
        /// <summary>A storage came online or went offline (its slave's guid).</summary>
        event EventHandler<SlaveOnlineChangedEventArgs> SlaveOnlineChanged;

        /// <summary>The descriptions of the storages that are online.</summary>
        List<AlySPStorageSlave_Desc> ActiveSlaveDescriptions { get; }

        /// <summary>The stored streams (master ids) of a topic, of all systems and layouts; empty when none.</summary>
        List<HistoricalRecordingInfo> GetHistoricalRecordingsByTopic(string topic);
    }
}
