/*
 * Notification event arguments that parse their payload into a TcIoTAlySPEvent_Msg on the first
 * read of Message and reuse it afterwards; with empty data Message returns null.
 */
namespace TwinCAT.IoT.Communication
{
    using TwinCAT.IoT.Communication.PayLoad;

    public class TcIoTAlySPEventMsgEventArgs : TcIoTNotificationEventArgs
    {
        private TcIoTAlySPEvent_Msg msg;

        public TcIoTAlySPEventMsgEventArgs(string sender, byte[] data) : base(sender, data)
        {
        }

        public TcIoTAlySPEvent_Msg Message
        {
            get
            {
                if (msg == null && !EmptyData)
                {
                    this.msg = new TcIoTAlySPEvent_Msg(base.Data);
                }
                return this.msg;
            }
        }
    }
}
