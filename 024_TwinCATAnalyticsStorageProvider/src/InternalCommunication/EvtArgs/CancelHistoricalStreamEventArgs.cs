/*
 * Response-style event data carrying a cancel type and a result topic for a historical-stream
 * cancellation.
 */
using System;

using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class CancelHistoricalStreamEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// Both values are stored without checks, and the topic may be null.
        /// </summary>
        public CancelHistoricalStreamEventArgs(InternalComm_Enums.CancelTypes type, string resultTopic) : base(isRequest: false)
        {
            this.Type = type;
            this.ResultTopic = resultTopic;
        }

        public InternalComm_Enums.CancelTypes Type { get; set; }

        public string ResultTopic { get; set; }

    }
}
