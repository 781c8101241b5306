/*
 * Event payload linking a device description, held through its interface, to a historical stream
 * ID and a storage GUID. All three are public writable fields set in the constructor.
 */
using System;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class NewStreamDescriptionEventArgs : EventArgs
    {
        public long HistStreamID;
        public Guid StorageGuid;
        public ITcIoTDevice_Desc Description;

        public NewStreamDescriptionEventArgs( long histStreamID, Guid storageGuid, ITcIoTDevice_Desc desc )
        {
            HistStreamID = histStreamID;
            StorageGuid = storageGuid;
            Description = desc;
        }
    }
}
