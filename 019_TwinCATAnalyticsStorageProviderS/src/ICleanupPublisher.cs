/*
 * Contract for publishing a record's time window under a cleanup key: PublishWindow returns
 * whether it counts as published, and Release frees what that key holds.
 */
using System;
using System.Collections.Concurrent;
using TwinCAT.Analytics.StorageProvider;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup
{
    internal interface ICleanupPublisher
    {
        bool PublishWindow(Guid cleanupKey,
                           string resultTopic,
                           string connSettings,
                           RecordInfo record,
                           long fromTimestamp,
                           long toTimestamp);

        void Release(Guid cleanupKey);
    }
}
