namespace TwinCAT.IoT.Communication.Client
{
    /// <summary>
    /// Client of a binary stream: receives and sends its data, symbol information and descriptions.
    /// </summary>
    public class TcIoTBinaryStreamClient : TcIoTBinaryStreamThinClient
    {
        public TcIoTBinaryStreamClient()
            : base()
        {
        }
    }
}
