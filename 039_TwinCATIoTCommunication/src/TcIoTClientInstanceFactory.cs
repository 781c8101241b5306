using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication
{
    /// <summary>
    /// Creates the clients the provider client library (TwinCAT.Analytics.StorageProvider.Communication)
    /// wraps: a plain client on a main topic and a binary stream thin client.
    /// </summary>
    public class TcIoTClientInstanceFactory : ITcIoTClientInstanceFactory
    {
        public ITcIoTClient CreateTcIoTClientInstance() => new TcIoTClient();

        public ITcIoTBinaryStreamThinClient CreateTcIoTBinaryStreamThinClientInstance() => new TcIoTBinaryStreamThinClient();
    }
}
