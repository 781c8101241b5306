/*
 * Event data for active historical streams. It has a request form with an empty list and a
 * response form that stores the caller's list reference.
 */
using System.Collections.Generic;

using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class ActivehistoricalStreamEventArgs : ASPInternalComm_EventArgs
    {
        public ActivehistoricalStreamEventArgs() : base(isRequest: true)
        {
            this.ActivehistStreamsList = new List<HistoricalStream>();
        }

        /// <summary>
        /// A null list is stored unchanged.
        /// </summary>
        public ActivehistoricalStreamEventArgs(List<HistoricalStream> activeStreamsList) : base(isRequest: false)
        {
            this.ActivehistStreamsList = activeStreamsList;
        }

        public List<HistoricalStream> ActivehistStreamsList { get; set; }
    }
}
