using System;

namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// This class handles the event with returned data from the Analytics Storage Provider 
    /// </summary>
    public class DataEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a new data event.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="data">UTF-8 encoded JSON content</param>
        public DataEventArgs(string sender, byte[] data)
        {
            // Data is kept as the same array reference, so later changes to the caller's buffer
            // show through.
            Sender = sender;
            Data = data;
            // Null and zero-length payloads are both treated as empty; derived classes check
            // EmptyData before decoding.
            if (data == null || data.Length == 0)
            {
                EmptyData = true;
            }
        }

        /// <summary>
        /// The sender of the event
        /// </summary>
        public string Sender { get; }
        /// <summary>
        /// UTF-8 encoded JSON content
        /// </summary>
        public byte[] Data { get; }
        /// <summary>
        /// True, if the Analytics Storage Provider send an empty data message
        /// </summary>
        public bool EmptyData { get; }
    }
}
