/*
 * Response-style event data pairing a requested historical-stream state with a result topic.
 */
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class ChangeHistoricalStreamStateEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// Stores both arguments without validation; this class has no request form.
        /// </summary>
        public ChangeHistoricalStreamStateEventArgs (InternalComm_Enums.HistoricalStreamStates state, string resultTopic) : base(isRequest: false)
        {
            this.State = state;
            this.ResultTopic = resultTopic;

        }

        public InternalComm_Enums.HistoricalStreamStates State { get; set; }

        public string ResultTopic { get; set; }
    }
}
