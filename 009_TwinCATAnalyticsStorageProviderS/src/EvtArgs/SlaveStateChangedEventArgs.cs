/*
 * Event payload wrapping a single slave description object, stored unchanged from the constructor
 * argument.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class SlaveStateChangedEventArgs : EventArgs
    {
        public AlySPSlave_DescBase Description;

        public SlaveStateChangedEventArgs( AlySPSlave_DescBase slaveDesc )
        {
            Description = slaveDesc;
        }
    }
}
