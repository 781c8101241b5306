/*
 * Response-style event data combining a historical-stream input with a global active-stream Guid.
 */
using System;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class GetHistoricalStreamEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// Both values are stored as given, with no checks on the input or the Guid.
        /// </summary>
        public GetHistoricalStreamEventArgs(GetHistoricalStreamInput histStreamInput, Guid globalActiveHistStreamGuid) : base(isRequest: false)
        {
            this.HistStreamInput = histStreamInput;
            this.GlobalActiveHistStreamGuid = globalActiveHistStreamGuid;
        }

        public Guid GlobalActiveHistStreamGuid { get; set; }

        public GetHistoricalStreamInput HistStreamInput { get; set; }
    }
}
