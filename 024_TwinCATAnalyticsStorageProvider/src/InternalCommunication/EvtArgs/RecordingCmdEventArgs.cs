/*
 * Response-style event data for a recording command, bundling the command with communication
 * settings, a record-data Guid and optional source metadata.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class RecordingCmdEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// Source metadata is optional and stays null when omitted. The other arguments are stored
        /// as given.
        /// </summary>
        public RecordingCmdEventArgs(TcIoTAlySPRecordData_Cmd cmd, string commSettings, Guid recordDataGuid, TcIoTAlySPRecordSourceMetadata sourceMetadata = null) : base(isRequest: false)
        {
            this.Cmd = cmd;
            this.CommSettings = commSettings;
            this.RecordDataGuid = recordDataGuid;
            this.SourceMetadata = sourceMetadata;
        }

        public TcIoTAlySPRecordData_Cmd Cmd { get; set; }

        public string CommSettings { get; set; }

        public Guid RecordDataGuid { get; set; }
        
        public TcIoTAlySPRecordSourceMetadata SourceMetadata { get; set; }

    }
}
