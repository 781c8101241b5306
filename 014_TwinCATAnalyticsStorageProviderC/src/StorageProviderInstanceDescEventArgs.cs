namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// This class is an event argument that contains a description (desc) of the Analytics Storage Provider
    /// </summary>
    public class StorageProviderInstanceDescEventArgs : DataEventArgs
    {
        /// <summary>
        /// May be filled in directly by the descriptor constructor or lazily from Data.
        /// </summary>
        private Payload.Desc.TcIoTAlySPInstance_Desc description;
        /// <summary>
        /// Creates a new event
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="data">UTF-8 encoded JSON content</param>
        public StorageProviderInstanceDescEventArgs(string sender, byte[] data) : base(sender, data) { }

        /// <summary>
        /// Creates a new event
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="desc">Description</param>
        public StorageProviderInstanceDescEventArgs(string sender, Payload.Desc.TcIoTAlySPInstance_Desc desc) : base(sender, desc == null ? null : (desc).RawData)
        {
            // Reuses the decoded descriptor given by the caller, so Description does not parse
            // RawData again. With a null desc the base sees null data, so EmptyData is true and
            // Description stays null.
            this.description = desc;
        }

        /// <summary>
        /// Contains a description of the Analytics Storage Provider with all values decoded
        /// </summary>
        public Payload.Desc.TcIoTAlySPInstance_Desc Description
        {
            get
            {
                // Decodes only when nothing was supplied and the payload is not empty; the result
                // is cached.
                if (description == null && !EmptyData)
                {
                    description = new Payload.Desc.TcIoTAlySPInstance_Desc(Data, false);
                }
                return description;
            }
        }
    }
}
