/*
 * Response-style event data carrying one recording control type.
 */
using System;

using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class ControlRecordingCmdEventArgs : ASPInternalComm_EventArgs
    {

        /// <summary>
        /// The type is stored without checks and can be changed later through the public setter.
        /// </summary>
        public ControlRecordingCmdEventArgs(InternalComm_Enums.RecordControlTypes type) : base(isRequest: false)
        {
            this.Type = type;
        }

        public InternalComm_Enums.RecordControlTypes Type { get; set; }
    }
}
