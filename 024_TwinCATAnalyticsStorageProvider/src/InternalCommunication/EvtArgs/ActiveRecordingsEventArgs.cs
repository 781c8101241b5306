/*
 * Event data for active recordings. The parameterless constructor builds a request with an empty
 * list and an unspecified update type, while the other builds a response that carries the given
 * list and update type.
 */
using System.Collections.Generic;

using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using static TwinCAT.Analytics.StorageProvider.Payload.Desc.TcIoTAlySPRecordData_Desc;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class ActiveRecordingsEventArgs : ASPInternalComm_EventArgs
    {
        public ActiveRecordingsEventArgs() : base(isRequest: true)
        {
            this.RecordList = new List<Record>();
            this.UpdateType = Enums.RecordDataUpdateType.unspecified;
        }

        /// <summary>
        /// Stores the caller's list reference as it is; a null list is accepted.
        /// </summary>
        public ActiveRecordingsEventArgs(List<Record> recordList, Enums.RecordDataUpdateType updateType = Enums.RecordDataUpdateType.unspecified) : base(isRequest: false)
        {
            this.RecordList = recordList;
            this.UpdateType = updateType;
        }

        public List<Record> RecordList { get; set; }

        public Enums.RecordDataUpdateType UpdateType { get; set; }
    }
}
