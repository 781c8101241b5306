/*
 * Event data for IStorageHandle.StreamSymInfoReleased, naming a historical stream id and its
 * storage guid.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Storage.EvtArgs
{
    public class StreamSymInfoReleasedEventArgs : EventArgs
    {
        public long HistStreamID;
        public Guid StorageGuid;

        public StreamSymInfoReleasedEventArgs(long histStreamID, Guid storageGuid)
        {
            HistStreamID = histStreamID;
            StorageGuid = storageGuid;
        }
    }
}
