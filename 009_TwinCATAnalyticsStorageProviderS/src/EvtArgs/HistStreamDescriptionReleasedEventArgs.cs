/*
 * Event payload naming one historical stream by ID and storage GUID, plus a deletion flag that
 * stays false unless the raiser passes true.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class HistStreamDescriptionReleasedEventArgs : EventArgs
    {
        public bool DeleteHistStream;
        public long HistStreamID;
        public Guid StorageGuid;

        public HistStreamDescriptionReleasedEventArgs( long histStreamID, Guid storageGuid, bool deleteHistStream = false )
        {
            HistStreamID = histStreamID;
            StorageGuid = storageGuid;
            DeleteHistStream = deleteHistStream;
        }
    }
}
