/*
 * Event payload carrying a batch of record entries and an update type from the internal
 * communication enums. The list reference is kept as passed rather than copied, so raiser and
 * handlers share it.
 */
using System;
using System.Collections.Generic;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs
{
    public class NewRecordDataEventArgs : EventArgs
    {
        public List<TcIoTAlySPRecordData_Desc.Record> RecordData;
        public RecordDataUpdateType UpdateType;
        public NewRecordDataEventArgs( List<TcIoTAlySPRecordData_Desc.Record> recordData, RecordDataUpdateType updateType )
        {
            RecordData = recordData;
            UpdateType = updateType;
        }
    }
}
