/*
 * Event data that hands an auto-start recording description to handlers, keeping the passed
 * reference as is.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.Storage.EvtArgs
{
    public partial class AutoStartRecordingEventArgs : EventArgs
    {
        public AutoStartRecordingEventArgs(TcIoTAlySPAutoStartRecording_Desc autoStartRec)
        {
            AutoStartRec = autoStartRec;
        }
    }
}
