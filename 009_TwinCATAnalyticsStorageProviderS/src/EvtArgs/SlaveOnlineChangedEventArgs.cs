/*
 * Event payload reporting a slave GUID and whether that slave is online (true) or offline (false).
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class SlaveOnlineChangedEventArgs : EventArgs
    {
        public bool Online;
        public Guid SlaveGuid;

        public SlaveOnlineChangedEventArgs( Guid slaveGuid, bool online )
        {
            Online = online;
            SlaveGuid = slaveGuid;
        }
    }
}
