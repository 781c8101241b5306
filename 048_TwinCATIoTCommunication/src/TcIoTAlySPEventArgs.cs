/*
 * Notification event arguments that parse their payload into a TcIoTAlySP_Desc on the first read
 * of Description and return the cached object afterwards; with empty data Description stays null.
 */
namespace TwinCAT.IoT.Communication
{
    using TwinCAT.IoT.Communication.PayLoad;

    public class TcIoTAlySPEventArgs : TcIoTNotificationEventArgs
    {
        private TcIoTAlySP_Desc description;

        public TcIoTAlySPEventArgs(string sender, byte[] data) : base(sender, data)
        {
        }

        public TcIoTAlySP_Desc Description
        {
            get
            {
                if (description == null && !EmptyData)
                {
                    this.description = new TcIoTAlySP_Desc(this.Data);
                }
                return description;
            }
        }
    }
}
