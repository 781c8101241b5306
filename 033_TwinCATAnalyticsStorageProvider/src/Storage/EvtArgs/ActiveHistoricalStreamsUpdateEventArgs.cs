/*
 * Event data for IHistoricalStreamMan.ActiveHistoricalStreamsUpdated, holding the passed
 * active-streams description by reference.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.Storage.EvtArgs
{
    public partial class ActiveHistoricalStreamsUpdateEventArgs : EventArgs
    {
        public ActiveHistoricalStreamsUpdateEventArgs(TcIoTAlySPActiveHistStreams_Desc activeHistoricalStreamsDesc)
        {
            ActiveHistoricalStreamsDesc = activeHistoricalStreamsDesc;
        }
    }
}
