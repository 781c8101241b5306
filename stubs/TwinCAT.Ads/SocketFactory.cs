// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TwinCAT.Ads;

namespace TwinCAT.Ams.TcpSockets
{
    /// <summary>
    /// Creates the socket of a local connection to the AMS router: the unix domain socket
    /// (<see cref="AmsConfiguration.UnixDomainSocketPath"/>) when <see cref="AmsConfiguration.ChannelPortType"/> asks for it,
    /// else TCP to <see cref="AmsConfiguration.RouterLoopbackEndPoint"/>.
    /// </summary>
    public static class SocketFactory
    {
        private static bool UseUnixSocket => AmsConfiguration.ChannelPortType == ChannelPortType.UnixSocket;

        private static Socket Create()
            => UseUnixSocket
                ? new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
                : new Socket(AmsConfiguration.RouterLoopbackEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };

        private static System.Net.EndPoint EndPoint
            => UseUnixSocket ? new UnixDomainSocketEndPoint(AmsConfiguration.UnixDomainSocketPath) : AmsConfiguration.RouterLoopbackEndPoint;

        /// <summary>Connects to the router; throws a <see cref="SocketException"/> if it cannot be reached.</summary>
        public static Socket CreateAndConnect(ILogger? logger)
        {
            var socket = Create();
            try
            {
                socket.Connect(EndPoint);
            }
            catch (SocketException ex)
            {
                logger?.LogDebug("Cannot connect to the AMS router at '{EndPoint}': {Error}", EndPoint, ex.SocketErrorCode);
                socket.Dispose();
                throw;
            }
            return socket;
        }

        /// <summary>Connects to the router; throws a <see cref="SocketException"/> if it cannot be reached.</summary>
        public static async Task<Socket> CreateAndConnectAsync(ILogger? logger, CancellationToken cancel)
        {
            var socket = Create();
            try
            {
                await socket.ConnectAsync(EndPoint, cancel).ConfigureAwait(false);
            }
            catch (SocketException ex)
            {
                logger?.LogDebug("Cannot connect to the AMS router at '{EndPoint}': {Error}", EndPoint, ex.SocketErrorCode);
                socket.Dispose();
                throw;
            }
            return socket;
        }
    }
}
