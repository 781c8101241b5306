/*
 * Notification event arguments for an instance description, which is either supplied ready-made or
 * parsed from the payload on first read and cached.
 */
namespace TwinCAT.IoT.Communication
{
    using TwinCAT.IoT.Communication.PayLoad;

    public class TcIoTAlySPInstanceDescEventArgs : TcIoTNotificationEventArgs
    {
        private TcIoTAlySPInstance_Desc description;

        public TcIoTAlySPInstanceDescEventArgs(string sender, byte[] data) : base(sender, data)
        {
        }

        /// <summary>
        /// Stores the given description, so Description never parses RawData again. desc must not
        /// be null, because its RawData is read for the base constructor.
        /// </summary>
        public TcIoTAlySPInstanceDescEventArgs(string sender, TcIoTAlySPInstance_Desc desc) : base(sender, desc.RawData)
        {
            this.description = desc;
        }

        public TcIoTAlySPInstance_Desc Description
        {
            get
            {
                if (description == null && !EmptyData)
                {
                    this.description = new TcIoTAlySPInstance_Desc(this.Data);
                }
                return description;
            }
        }
    }
}
