namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// This class is an event argument that contains a description (desc) of the Analytics Storage Provider
    /// </summary>
    public class StorageProviderDescEventArgs : DataEventArgs
    {
        private Payload.Desc.TcIoTAlySP_Desc description;
        /// <summary>
        /// Creates a new event
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="data">UTF-8 encoded JSON content</param>
        public StorageProviderDescEventArgs(string sender, byte[] data) : base(sender, data) { }

        /// <summary>
        /// Contains a description of the Analytics Storage Provider with all values decoded
        /// </summary>
        public Payload.Desc.TcIoTAlySP_Desc Description
        {
            get
            {
                // Decoded lazily and cached; for empty data no decode is tried and Description
                // stays null.
                if (description == null && !EmptyData)
                {
                    // Decoding is deferred so handlers that only need Sender or Data never pay for
                    // JSON parsing.
                    description = new Payload.Desc.TcIoTAlySP_Desc(Data, false);
                }
                return description;
            }
        }
    }
}
