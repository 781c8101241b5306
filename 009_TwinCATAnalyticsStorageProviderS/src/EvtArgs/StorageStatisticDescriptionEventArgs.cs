/*
 * Event payload wrapping one storage slave statistic info object. The field is public and
 * writable, so all handlers see the same instance.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class StorageStatisticDescriptionEventArgs : EventArgs
    {
        public AlySPStorageSlaveStatisticInfo StatisticInfo;

        public StorageStatisticDescriptionEventArgs( AlySPStorageSlaveStatisticInfo statisticInfo )
        {
            StatisticInfo = statisticInfo;
        }
    }
}
