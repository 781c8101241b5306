using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication
{
    /// <summary>
    /// A stream description received by a stream client (null when the message was empty).
    /// </summary>
    public class TcIoTStreamDescEventArgs : TcIoTNotificationEventArgs, ITcIoTStreamDescEventArgs
    {
        public TcIoTStreamDescEventArgs(string sender, byte[] data, ITcIoTStream_Desc description)
            : base(sender, data)
        {
            Description = description;
        }

        public ITcIoTStream_Desc Description { get; }
    }
}
