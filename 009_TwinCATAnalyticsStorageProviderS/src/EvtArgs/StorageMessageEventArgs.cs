/*
 * Event payload for one storage message: its text, the storage GUID and name, and a message ID.
 * The severity is kept in the internal communication form and converted to the logging form
 * through InternalSeverityMapper each time it is read.
 */
using Logging;
using System;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs   //because of the message can be updated over several plugins this part of AlyStore is located here
{
    public class StorageMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Stays private so that callers only ever see the logging form of the severity through the
        /// Severity property.
        /// </summary>
        private InternalCommunicationTraceSeverity internalSeverity;
        public string Message;
        public Guid StorageGuid;
        public string StorageName;
        public long MsgID;

        public StorageMessageEventArgs( InternalCommunicationTraceSeverity severity, string message, Guid storageGuid, string storageName, long msgID )
        {
            internalSeverity = severity;
            Message = message;
            StorageGuid = storageGuid;
            StorageName = storageName;
            MsgID = msgID;
        }

        /// <summary>
        /// Recomputed on every read. For example, an internal USER value reads back as
        /// Severity.Success, and any unmapped value reads back as Debug.
        /// </summary>
        public Severity Severity => InternalSeverityMapper.ToLoggingSeverity( internalSeverity );
    }
}
