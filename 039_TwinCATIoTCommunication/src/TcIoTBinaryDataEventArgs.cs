using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication
{
    /// <summary>
    /// Data of a binary stream; <see cref="Stream"/> is read from it on first use.
    /// </summary>
    public class TcIoTBinaryDataEventArgs : TcIoTNotificationEventArgs, ITcIoTDataEventArgs
    {
        private TcIoTBinaryStream_Data stream;

        public TcIoTBinaryDataEventArgs(string sender, byte[] data)
            : base(sender, data)
        { }

        public TcIoTBinaryStream_Data Stream => stream ??= new TcIoTBinaryStream_Data(Data);

        public TcIoTStream GetOwnStream() => Stream.Data;
    }
}
