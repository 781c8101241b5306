/*
 * Event payload that hands handlers one storage info object, stored as given from the constructor.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class StorageRemovedEventArgs : EventArgs
    {
        public StorageInfo StorageInfo;

        public StorageRemovedEventArgs( StorageInfo storageInfo )
        {
            StorageInfo = storageInfo;
        }
    }
}
