using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication
{
    /// <summary>
    /// Data of a JSON stream; <see cref="Stream"/> is read from it on first use, with the symbol
    /// information given or, without one, with the layout the data itself carries.
    /// </summary>
    public class TcIoTJsonDataEventArgs : TcIoTJsonEventArgs, ITcIoTDataEventArgs
    {
        private readonly TcIoTSymbolStream symbolInfo;
        private TcIoTJsonStream_Data stream;

        public TcIoTJsonDataEventArgs(string sender, byte[] data, TcIoTSymbolStream symbolInfo)
            : base(sender, data)
        {
            this.symbolInfo = symbolInfo;
        }

        public TcIoTJsonStream_Data Stream => stream ??= new TcIoTJsonStream_Data(Data, symbolInfo);

        public TcIoTStream GetOwnStream() => Stream.Data;
    }
}
