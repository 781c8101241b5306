/*
 * Response-style event data that names one historical recording by its storage id.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class DeleteHistoricalRecordingEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// The id is stored without range checks.
        /// </summary>
        public DeleteHistoricalRecordingEventArgs(long historicalRecordingID_Storage) : base(isRequest: false)
        {
            this.HistoricalRecordingID_Storage = historicalRecordingID_Storage;
        }


        public long HistoricalRecordingID_Storage { get; set; }
    }
}
