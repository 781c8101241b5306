using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication
{
    /// <summary>
    /// Symbol information received by a stream client (null when the message was empty).
    /// </summary>
    public class TcIoTSymbolsEventArgs : TcIoTNotificationEventArgs, ITcIoTSymbolsEventArgs
    {
        public TcIoTSymbolsEventArgs(string sender, byte[] data, ITcIoTStream_Symbols symbolInfo)
            : base(sender, data)
        {
            SymbolInfo = symbolInfo;
        }

        public ITcIoTStream_Symbols SymbolInfo { get; }
    }
}
