/*
 * Response-style event data with an all-streams flag and a historical recording storage id.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class ReloadHistoricalStreamsEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// Both values are stored even when All is true; nothing here reconciles the two.
        /// </summary>
        public ReloadHistoricalStreamsEventArgs(bool all, long historicalRecordingID_Storage) : base(isRequest: false)
        {
            this.All = all;
            this.HistoricalRecordingID_Storage = historicalRecordingID_Storage;
        }

        public bool All { get; set; }

        public long HistoricalRecordingID_Storage { get; set; }

    }
}
