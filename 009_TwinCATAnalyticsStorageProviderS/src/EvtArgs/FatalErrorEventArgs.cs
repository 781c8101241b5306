/*
 * Event argument with no fields or properties, so handlers receive nothing beyond the sender.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class FatalErrorEventArgs : EventArgs
    {
        public FatalErrorEventArgs( )
        {
        }
    }
}
