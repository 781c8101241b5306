using System.Net;
using System.Net.Sockets;

namespace TF3520.Tests.Mqtt
{
    static class MqttBroker
    {
        /// <summary>A port on 127.0.0.1 that was free a moment ago.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
