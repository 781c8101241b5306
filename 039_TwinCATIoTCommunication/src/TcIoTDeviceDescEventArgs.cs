using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication
{
    /// <summary>
    /// A device description received by a stream client (null when the message was empty).
    /// </summary>
    public class TcIoTDeviceDescEventArgs : TcIoTNotificationEventArgs, ITcIoTDeviceDescEventArgs
    {
        public TcIoTDeviceDescEventArgs(string sender, byte[] data, ITcIoTDevice_Desc description)
            : base(sender, data)
        {
            Description = description;
        }

        public ITcIoTDevice_Desc Description { get; }
    }
}
