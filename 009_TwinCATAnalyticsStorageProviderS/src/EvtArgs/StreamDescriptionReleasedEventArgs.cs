/*
 * Event payload identifying one historical stream by its ID together with a storage GUID, both set
 * in the constructor.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class StreamDescriptionReleasedEventArgs : EventArgs
    {
        public long HistStreamID;
        public Guid StorageGuid;

        public StreamDescriptionReleasedEventArgs( long histStreamID, Guid storageGuid )
        {
            HistStreamID = histStreamID;
            StorageGuid = storageGuid;
        }
    }
}
