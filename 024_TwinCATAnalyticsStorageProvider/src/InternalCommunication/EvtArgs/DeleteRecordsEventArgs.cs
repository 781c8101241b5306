/*
 * Response-style event data listing the record ids to delete.
 */
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class DeleteRecordsEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// Keeps the caller's list reference, so later changes to that list show here.
        /// </summary>
        public DeleteRecordsEventArgs(List<long> recordIDs) : base(isRequest: false)
        {
            this.RecordIDs = recordIDs;
        }

        public List<long> RecordIDs { get; set; }

    }
}
