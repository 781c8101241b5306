/*
 * Event payload identifying one historical stream by ID and storage GUID. The fields are declared
 * after the constructor but work like any other fields.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class StreamSymbolInfoReleasedEventArgs : EventArgs
    {
        public StreamSymbolInfoReleasedEventArgs( long histStreamID, Guid storageGuid )
        {
            HistStreamID = histStreamID;
            StorageGuid = storageGuid;
        }

        public long HistStreamID;
        public Guid StorageGuid;
    }
}
