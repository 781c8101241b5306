/*
 * Event payload pairing a historical stream description with a storage-side stream ID and a
 * storage GUID. The fields are public and writable, so every handler shares and can change one
 * instance.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class NewHistStreamDescriptionEventArgs : EventArgs
    {
        public TcIoTAlySPHistoricalStream_Desc Description;
        public long HistStreamID_Storage;
        public Guid StorageGuid;
        public NewHistStreamDescriptionEventArgs( TcIoTAlySPHistoricalStream_Desc description, long histStreamID_Storage, Guid storageGuid )
        {
            Description = description;
            HistStreamID_Storage = histStreamID_Storage;
            StorageGuid = storageGuid;
        }
    }
}
