/*
 * Event payload wrapping one slave description object, kept as given in a public writable field.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class UpdatedStorageEventArgs : EventArgs
    {
        public AlySPSlave_DescBase StorageDesc;

        public UpdatedStorageEventArgs( AlySPSlave_DescBase storageDesc )
        {
            StorageDesc = storageDesc;
        }
    }
}
