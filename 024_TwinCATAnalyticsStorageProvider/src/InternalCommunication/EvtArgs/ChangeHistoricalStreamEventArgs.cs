/*
 * Response-style event data with a topic and three limits for changing a historical stream.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class ChangeHistoricalStreamEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// Values are stored without checks. The suffixes mark the units: kilobytes for the package
        /// size and milliseconds for the send duration.
        /// </summary>
        public ChangeHistoricalStreamEventArgs(string topic, int maxSmplCnt, int maxPkgSize_kb, int sendDur_ms) : base(isRequest: false)
        {
            this.Topic = topic;
            this.MaxSmplCnt = maxSmplCnt;
            this.MaxPkgSize_kb = maxPkgSize_kb;
            this.SendDur_ms = sendDur_ms;
        }

        public string Topic { get; set; }

        public int MaxSmplCnt { get; set; }

        public int MaxPkgSize_kb { get; set; }

        public int SendDur_ms { get; set; }
    }
}
