/*
 * Event data for IStorageHandle.NewStorage, carrying the storage slave description passed in.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.Storage.EvtArgs
{
    public partial class NewStorageEventArgs : EventArgs
    {
        public NewStorageEventArgs(AlySPStorageSlave_Desc storageDesc)
        {
            StorageDesc = storageDesc;
        }
    }
}
