using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication
{
    /// <summary>
    /// A JSON message; <see cref="Json"/> is its UTF-8 text.
    /// </summary>
    public class TcIoTJsonEventArgs : TcIoTNotificationEventArgs, ITcIoTJsonEventArgs
    {
        public TcIoTJsonEventArgs(string sender, byte[] data)
            : base(sender, data)
        { }

        public string Json => EmptyData ? string.Empty : System.Text.Encoding.UTF8.GetString(Data);
    }
}
