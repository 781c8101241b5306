/*
 * Event payload carrying raw symbol information bytes for one historical stream in one storage.
 * The byte array is held by reference and not copied.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class NewStreamSymbolInfoEventArgs : EventArgs
    {
        public long HistStreamID;
        public Guid StorageGuid;
        public byte[] SymInfo;

        public NewStreamSymbolInfoEventArgs( long histStreamID, Guid storageGuid, byte[] symInfo )
        {
            HistStreamID = histStreamID;
            StorageGuid = storageGuid;
            SymInfo = symInfo;
        }
    }
}
