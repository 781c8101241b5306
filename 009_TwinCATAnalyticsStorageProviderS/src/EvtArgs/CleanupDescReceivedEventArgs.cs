/*
 * Event payload carrying a cleanup description, the storage GUID and cleanup key it is tied to.
 * The constructor sets all three values once, and each is exposed only through a read-only
 * property.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class CleanupDescReceivedEventArgs : EventArgs
    {
        public CleanupDescReceivedEventArgs( Guid storageGuid, Guid cleanupKey, TcIoTAlySPCleanup_Desc desc )
        {
            StorageGuid = storageGuid;
            CleanupKey = cleanupKey;
            Desc = desc;
        }

        public Guid StorageGuid { get; }

        public Guid CleanupKey { get; }

        public TcIoTAlySPCleanup_Desc Desc { get; }
    }
}
