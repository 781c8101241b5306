namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// Event forwarded by a subscription with awaiting a description feedback from a remote device.
    /// It is used when all required informations are in the description, independent from others event parameters.
    /// </summary>
    public class HistoricalStreamDescEventArgs : DataEventArgs
    {
        /// <summary>
        /// Set by the typed constructor, or on the first read of Description. It stays null until
        /// then.
        /// </summary>
        TwinCAT.Analytics.StorageProvider.Payload.Desc.TcIoTAlySPHistoricalStream_Desc description;

        /// <summary>
        /// Default ctor with sender an data.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        public HistoricalStreamDescEventArgs(string sender, byte[] data) : base(sender, data) { }

        /// <summary>
        /// Ctor with sender and typed datatype. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="desc"></param>
        public HistoricalStreamDescEventArgs(string sender, TwinCAT.Analytics.StorageProvider.Payload.Desc.TcIoTAlySPHistoricalStream_Desc desc)
            : base(sender, desc?.RawData)
        {
            // A null desc leaves this null and hands the base a null payload, so Description then
            // parses whatever Data holds.
            this.description = desc;
        }

        /// <summary>
        /// Get the current description.
        /// </summary>
        public TwinCAT.Analytics.StorageProvider.Payload.Desc.TcIoTAlySPHistoricalStream_Desc Description
        {
            get
            {
                // Parsed once and cached, so later reads return the same instance. With no
                // description and empty data, this returns null.
                if (this.description == null && !this.EmptyData)
                {
                    this.description = new TwinCAT.Analytics.StorageProvider.Payload.Desc.TcIoTAlySPHistoricalStream_Desc(this.Data, false);
                }
                return this.description;
            }
        }
    }
}
