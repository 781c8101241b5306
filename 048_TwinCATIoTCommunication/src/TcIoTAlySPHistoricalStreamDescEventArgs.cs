/*
 * Notification event arguments for a historical stream description. The payload is parsed only
 * when Description is first read and is then cached, so later reads return the same object; empty
 * data yields null.
 */
namespace TwinCAT.IoT.Communication
{
    using TwinCAT.IoT.Communication.PayLoad;

    public class TcIoTAlySPHistoricalStreamDescEventArgs : TcIoTNotificationEventArgs
    {
        private TcIoTAlySPHistoricalStream_Desc description;

        public TcIoTAlySPHistoricalStreamDescEventArgs(string sender, byte[] data) : base(sender, data)
        {
        }

        public TcIoTAlySPHistoricalStream_Desc Description
        {
            get
            {
                if (description == null && !EmptyData)
                {
                    this.description = new TcIoTAlySPHistoricalStream_Desc(this.Data);
                }
                return description;
            }
        }
    }
}
