/*
 * Event data for IStorageHandle.StreamDescReleased, naming a historical stream id and its storage;
 * same shape as HistStreamDescReleasedEventArgs but a distinct type.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Storage.EvtArgs
{
    public class StreamDescReleasedEventArgs : EventArgs
    {
        public long HistStreamID;
        public Guid StorageGuid;

        public StreamDescReleasedEventArgs(long histStreamID, Guid storageGuid)
        {
            HistStreamID = histStreamID;
            StorageGuid = storageGuid;
        }
    }
}
