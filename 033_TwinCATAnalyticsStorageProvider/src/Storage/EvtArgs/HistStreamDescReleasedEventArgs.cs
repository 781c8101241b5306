/*
 * Event data for IStorageHandle.HistStreamDescReleased and HistStreamDescForceRelease, naming a
 * historical stream id and its storage.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Storage.EvtArgs
{
    public class HistStreamDescReleasedEventArgs : EventArgs
    {
        public long HistStreamID;
        public Guid StorageGuid;
        public HistStreamDescReleasedEventArgs(long histStreamID, Guid storageGuid)
        {
            HistStreamID = histStreamID;
            StorageGuid = storageGuid;
        }
    }
}
