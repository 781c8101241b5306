namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// This class handles messages from the Analytics Storage Provider Event Driver 
    /// </summary>
    public class StorageProviderEventMessageEventArgs : DataEventArgs
    {
        /// <summary>
        /// Cached decode of Data; stays null while the payload is empty.
        /// </summary>
        private Payload.Msg.TcIoTAlySPEvent_Msg msg;
        /// <summary>
        /// Creates a new message event.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="data">UTF-8 encoded JSON content</param>
        public StorageProviderEventMessageEventArgs(string sender, byte[] data) : base(sender, data) { }

        /// <summary>
        /// Contains the event message of the Analytics Storage Provider with all values decoded
        /// </summary>
        public Payload.Msg.TcIoTAlySPEvent_Msg Message
        {
            get
            {
                // Decoded on first access only, and never for an empty payload.
                if (msg == null && !EmptyData)
                {
                    msg = new Payload.Msg.TcIoTAlySPEvent_Msg(Data, false);
                }
                return msg;
            }
        }
    }
}
