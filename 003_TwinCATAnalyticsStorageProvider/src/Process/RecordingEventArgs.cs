/*
 * Event arguments that carry the RecordDataProcess an event refers to.
 */
namespace TwinCAT.Analytics.StorageProvider.Process
{
    internal class RecordingEventArgs : EventArgs
    {
        public RecordDataProcess Recording { get; }

        internal RecordingEventArgs(RecordDataProcess recording)
        {
            Recording = recording;
        }
    }
}
