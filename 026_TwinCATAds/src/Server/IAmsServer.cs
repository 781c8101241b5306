using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using TwinCAT.Ads;
using System.Threading;
using TwinCAT.Ams;
using System.Net.Sockets;
using TwinCAT.TypeSystem;
using Microsoft.Extensions.Logging;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// AMS Device Interface
    /// </summary>
    public interface IAmsServer : IAmsCommandSender, TwinCAT.Router.IRouterNotificationReceiver
    {
        /// <summary>
        /// Protocol of the channel used by the device
        /// </summary>
        ChannelProtocol ChannelProtocol { get; }

        /// <summary>
        /// ChannelPortType
        /// </summary>
        ChannelPortType ChannelPortType { get; }

        /// <summary>
        /// Called on startup
        /// </summary>
        void OnServerStartup();

        /// <summary>
        /// Called on shut down
        /// </summary>
        void OnServerShutDown();

        /// <summary>
        /// Timeout of a AMS Command in ms
        /// </summary>
        int Timeout { get; set; }

        /// <summary>
        ///   <para>Connects the device to the router using the synchronous API.</para>
        /// </summary>
        /// <param name="port">Port.</param>
        /// <param name="portName">Port Name.</param>
        /// <remarks>
        ///   This method removes the port with the same port number from the router.
        ///   <para>Attention: Only port numbers from the ranges 10000-10999 or 30000-31999 are valid, because they are not already in use.</para>
        /// </remarks>
        ushort AmsConnect(ushort port, string portName);

        /// <summary>
        ///   <para>Connects the device to the router using the asynchron API.</para>
        /// </summary>
        /// <param name="port">Port.</param>
        /// <param name="portName">Port Name.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <remarks>
        ///   This method removes the port with the same port number from the router.
        ///   <para>Attention: Only port numbers from the ranges 10000-10999 or 30000-31999 are valid, because they are not already in use.</para>
        /// </remarks>
        Task<ushort> AmsConnectAsync(ushort port, string portName, CancellationToken cancellationToken);

        /// <summary>
        /// Closes the connection to a AMS router
        /// <para>The device detaches itself from the router and disconnects from the underlying protocol.</para>
        /// </summary>
        AdsErrorCode AmsDisconnect(ushort port);

        /// <summary>
        /// Connect and wait
        /// </summary>
        /// <param name="port">Port.</param>
        /// <param name="portName">Port Name.</param>
        /// <param name="cancel">Cancellation token.</param>
        Task<AdsErrorCode> AmsConnectAndWaitAsync(ushort port, string portName, CancellationToken cancel);
        /// <summary>
        /// Returns wheter the device is currently connected to a router
        /// </summary>
        bool IsServerConnected { get; }
        /// <summary>
        ///   <para>Returns wheter the device is currently connected to a router.</para>
        /// </summary>
        bool IsRouterConnected { get; }

        /// <summary>
        /// The address of the device
        /// </summary>
        AmsAddress ServerAddress { get; }

        /// <summary>
        /// Raised on connection change
        /// </summary>
        event EventHandler<ServerConnectionStateChangedEventArgs> ServerConnectionChanged;

        /// <summary>
        /// Sends an AMS Command synchronously
        /// <para>Blocks until the command returns or a error occurs</para>
        /// </summary>
        /// <param name="command"></param>
        AdsErrorCode AmsSendSync(TwinCAT.Ams.AmsCommand command);

        /// <summary>
        /// Sends an AMS Command asynchronously
        /// <para>Awaits the command to return or an error occur</para>
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancel"></param>
        Task<AdsErrorCode> AmsSendAsync(TwinCAT.Ams.AmsCommand command, CancellationToken cancel);


        /// <summary>
        /// Id of the thread that receives incoming commands. Only a value is declared here; nothing
        /// in this contract says when it is set or what it holds before the server connects.
        /// Handlers can compare it with the current thread id to tell whether they are running on
        /// the receiving thread. A synchronous send made from that thread may wait on a reply that
        /// the same thread would have to deliver, so the contract should not be read as making
        /// blocking calls from handlers harmless. Prefer the async send there.
        /// </summary>
        int CommandReceiverThreadId { get; }
    }
}
