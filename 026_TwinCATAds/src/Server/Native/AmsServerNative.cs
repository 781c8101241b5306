/*
 * Connects an AMS server port through the native TcAmsServer library and bridges its callbacks
 * into managed code. OnAmsConnect hands OnAmsReceive and OnRouterNotificationEx to the native
 * side. OnAmsReceive unmarshals each frame into a queue and releases a semaphore, and
 * OnReceiveAmsCommands blocks on that semaphore, takes the oldest frame and either passes it to
 * the observer or, for system service frames, turns it into router notifications.
 * _isRouterConnected follows the native connection, and cancelling _connectionCancel is what wakes
 * a receive call blocked waiting for frames.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ams;
using static TwinCAT.Ads.Server.Native.TcAmsServerPInvoke;

namespace TwinCAT.Ads.Server.Native
{
    /// <summary>
    /// Native AmsServer
    /// </summary>
    public class AmsServerNative : AmsServerImplBase , IDisposable
    {
        /// <summary>
        /// Set once a native connect returned a nonzero port; IsRouterConnected additionally
        /// requires IsServerConnected.
        /// </summary>
        bool _isRouterConnected = false;
        /// <summary>
        /// The callback delegates are held in fields so they stay reachable while the native
        /// library may call them; a delegate collected by the garbage collector would leave the
        /// native side with a dangling function pointer.
        /// </summary>
        AmsServerReceiveDelegate _receiveDelegate;
        RouterNotificationDelegate _routerStateChangedDelegate;
        /// <summary>
        /// The native callback enqueues commands here and the receive loop dequeues them, with the
        /// semaphore counting pending items. Being a queue, it hands out the oldest pending command
        /// first.
        /// </summary>
        readonly Queue<TwinCAT.Ams.AmsCommand> _receivedStack = new Queue<AmsCommand>();
        /// <summary>
        /// Guards _receivedStack between the native receive callback and the dequeue in
        /// OnReceiveNativeCommand.
        /// </summary>
        readonly object _syncReceiver = new object();
        /// <summary>
        /// Starts at zero, so a Wait blocks until OnAmsReceive has released once for each enqueued
        /// command.
        /// </summary>
        readonly SemaphoreSlim _receivedEvent = new SemaphoreSlim(0);
        readonly string _debugHint = string.Empty;

        /// <summary>
        /// Starts the native server API for this instance; Dispose calls AmsServerAPICleanup.
        /// </summary>
        internal AmsServerNative(IConfiguration configuration, ILoggerFactory loggerFactory) : base(ChannelProtocol.Ads, ChannelPortType.PInvoke, configuration, loggerFactory)
        {
            TcAmsServerPInvoke.AmsServerAPIStartup();
        }

        /// <summary>
        /// On the finalizer path Dispose(false) skips OnCloseConnection but still calls
        /// AmsServerAPICleanup.
        /// </summary>
        ~AmsServerNative()
        {
            Dispose(false);
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Held across close and native cleanup so disposal does not interleave with other code
            // locking sync.
            lock (sync)
            {
                if (disposing)
                {
                    OnCloseConnection();
                }

                TcAmsServerPInvoke.AmsServerAPICleanup();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Gets the local AmsNetId
        /// </summary>
        public static AmsNetId LocalNetId
        {
            get
            {
                // Resolved lazily and cached in s_localNetId; if the temporary connect or the
                // address lookup fails the value stays null and the next access tries again.
                if (s_localNetId == null)
                {
                    // A do-nothing receive callback is enough because nothing is done with the
                    // temporary port except reading its address.
                    Action<IntPtr> _receiveDelegate = (p) => { };
                    var receiveDelegate = new TcAmsServerPInvoke.AmsServerReceiveDelegate(_receiveDelegate);
                    ushort port;
                    // When the loaded native library has no AmsConnectEx export, the
                    // EntryPointNotFoundException fallback uses AmsConnect, which takes no router
                    // notification callback.
                    try
                    {
                        port = TcAmsServerPInvoke.AmsConnectEx(0, "Temporary", receiveDelegate, null);
                    }
                    catch (EntryPointNotFoundException)
                    {
                        port = TcAmsServerPInvoke.AmsConnect(0, "Temporary", receiveDelegate);
                    }
                    // Only a nonzero port counts as a connection; with 0 nothing is cached.
                    if (port > 0)
                    {
                        try
                        {
                            AmsAddress? address = null;
                            if (tryGetAddress(port, out address))
                            {
                                s_localNetId = address.NetId;
                                AmsNetId.SetLocalNetId(s_localNetId);
                            }
                        }
                        finally
                        {
                            // The temporary port is disconnected in finally, even if reading its
                            // address throws.
                            TcAmsServerPInvoke.AmsDisconnect(port);
                        }
                    }
                }
                return s_localNetId;
            }
        }



        #region AmsServerConfig

        /// <inheritdoc/>
        public override bool IsRouterConnected => IsServerConnected && _isRouterConnected;


        #endregion AmsServerConfig


        #region open/close connection
        /// <inheritdoc/>
        protected override ResultAds OnAmsDisconnect(ushort port)
        {
            // Cancelling first wakes a receive call blocked in OnReceiveNativeCommand, whose Wait
            // then throws OperationCanceledException so it returns null.
            _connectionCancel?.Cancel();
            // The native error code from AmsDisconnect is what the method returns;
            // OnCloseConnection then clears _isRouterConnected.
            var amsError = TcAmsServerPInvoke.AmsDisconnect(port);
            var b = OnCloseConnection();
            return new ResultAds(amsError);
        }

        void OnRouterNotificationEx(Int32 amsRouterState, IntPtr hUser)
        {
            // Converts the native integer state to AmsRouterState before passing it on with the
            // user handle.
            base.OnRouterNotification(AmsRouterStateConverter.ToState(amsRouterState), hUser);
        }

        /// <inheritdoc/>
        protected override ResultValue<AmsAddress> OnAmsConnect(ushort port, string portName)
        {
            _receiveDelegate = OnAmsReceive;

            _routerStateChangedDelegate = OnRouterNotificationEx;
            ushort retPort;
            // Same fallback as in LocalNetId; when it is taken, router state changes are not
            // reported and a warning is logged.
            try
            {
                retPort = TcAmsServerPInvoke.AmsConnectEx(port, portName, _receiveDelegate, _routerStateChangedDelegate);
            }
            catch (EntryPointNotFoundException)
            {
                retPort = TcAmsServerPInvoke.AmsConnect(port, portName, _receiveDelegate);
                logger?.LogWarning("Not receiving RouterStateChanges because Version of TcAmsServer.dll doesn't support it!" );
            }
             
            AmsAddress? address = null;
            // _isRouterConnected is set for any nonzero port, while the result depends on the
            // address lookup: a nonzero port whose address cannot be read still yields
            // NotConnectedToAmsRouter.
            if (retPort > 0)
            {
                if (tryGetAddress(retPort, out address))
                {
                    // Caches the NetId, so the static LocalNetId getter no longer opens its own
                    // temporary port.
                    s_localNetId = address.NetId;
                }
                _isRouterConnected = true;
            }
            if (address != null)
            {
                return ResultValue<AmsAddress>.CreateSuccess(address);
            }
            return ResultValue<AmsAddress>.CreateError(AdsErrorCode.NotConnectedToAmsRouter);
        }

        private static unsafe bool tryGetAddress(ushort port, [NotNullWhen(true)] out AmsAddress? address)
        {
            address = null;
            if (port > 0)
            {
                // The native call writes the address into an 8-byte unmanaged buffer that
                // AmsAddressMarshaller reads back; the buffer is freed in finally whether or not
                // the call succeeds.
                int structSize = 8;
                IntPtr addressPointer = Marshal.AllocHGlobal(structSize);

                try
                {
                    AdsErrorCode status = TcAmsServerPInvoke.GetServerAddress(port, (void*)addressPointer);
                    // On a failed status address stays null and the method returns false.
                    if (status.Succeeded())
                    {
                        var data = new ReadOnlySpan<byte>((void*)addressPointer, structSize );
                        AmsAddressMarshaller.Unmarshal(data, out address);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(addressPointer);
                }
            }
            return address != null;
        }


        /// <inheritdoc/>
        protected override Task<ResultValue<AmsAddress>> OnAmsConnectAsync(ushort port, string portName, CancellationToken cancel)
        {
            // The native connect is synchronous, so the returned task is already complete and
            // cancel has no effect.
            var connectResult = OnAmsConnect(port, portName);
            return Task.FromResult(connectResult);
        }

        /// <summary>
        ///  Closes the router connection
        /// </summary>
        protected override bool OnCloseConnection()
        {
            // Only logs and clears the flag; the native port itself is disconnected by
            // OnAmsDisconnect or OnSystemServiceRemoved.
            logger?.LogInformation("Internal connection for AmsServer shutdown");
            _isRouterConnected = false;
            return true;
        }
        #endregion open/close connection

        #region AmsCommand Sending

        /// <inheritdoc/>
        protected override Task<AdsErrorCode> OnSendAsync(AmsAddress source, AmsAddress target, byte[] bytes, int offset, int length, CancellationToken cancel)
        {
            var error = OnSend(source, target, bytes, offset, length);
            return Task.FromResult<AdsErrorCode>(error);
        }

        /// <inheritdoc/>
        protected override AdsErrorCode OnSend(AmsAddress source, AmsAddress target, byte[] bytes, int offset, int length)
        {
            AdsErrorCode result = AdsErrorCode.UnknownAmsError;

            // length is used only for logging; AmsSend receives just the source port and a
            // pointer.
            if (CanLog(LogLevel.Debug)) logger?.LogDebug("OnSend '{Length}' bytes {Source} --> {Dest}", length, source, target);
            unsafe
            {
                // Pins bytes at offset for the native call, so bytes[offset] must be a valid index
                // and offset must be below bytes.Length.
                fixed (void* pBuffer = &bytes[offset])
                {
                    result = TcAmsServerPInvoke.AmsSend((ushort)source.Port, pBuffer);
                }
            }
            // A failure is returned as an error code, not thrown, and is logged only at Debug
            // level.
            if (result.Failed() && CanLog(LogLevel.Debug)) logger?.LogDebug("OnSend '{Length}' bytes {Source} --> {Dest} failed with Error: {Error}", length, source, target, result);
            return result;
        }

        /// <summary>
        /// Native Callback from TcAmsServer.dll
        /// </summary>
        /// <param name="pAmsCmd"></param>
        public void OnAmsReceive(nint pAmsCmd)
        {
            var bytesRead = 0;
            lock (_syncReceiver)
            {
                // A null pointer from the native side is ignored and releases no semaphore count.
                if (pAmsCmd != IntPtr.Zero)
                {
                    bytesRead = AmsCommandFrameMarshaller.Unmarshal(pAmsCmd, out var amsCommandFrame);
                    _receivedStack.Enqueue(amsCommandFrame);
                    // Released after Enqueue under the same lock, so every semaphore count matches an
                    // item in the queue.
                    _receivedEvent.Release();
                }
            }
        }

        /// <inheritdoc/>
        protected override byte[] OnMarshalAmsCommandForNetwork(TwinCAT.Ams.AmsCommand command)
        {
            return TwinCAT.Ams.AmsCommandFrameMarshaller.Marshal(command);
        }

        /// <inheritdoc/>
        protected override (bool, int) OnReceiveAmsCommands(IObserver<TwinCAT.Ams.AmsCommand> observer, string debugHint)
        {
            // connection shutdown result
            var connectionShutdown = false;
            // Blocks until OnAmsReceive queues a frame or _connectionCancel is cancelled; on
            // cancellation the command is null and receiveBytes stays 0.
            var amsCommand = OnReceiveNativeCommand(debugHint, _connectionCancel.Token);
            int receiveBytes = 0;
            if (amsCommand != null)
            {
                // The byte count is the frame's marshalled size, recomputed from the command
                // rather than reported by the native library.
                receiveBytes = AmsCommandFrameMarshaller.MarshalSize(amsCommand);
            }

            // Read after the wait, so a cancellation that woke the wait is reported to the caller
            // as shutdown.
            connectionShutdown = _connectionCancel.IsCancellationRequested;

            if (receiveBytes > 0 && amsCommand != null)
            {
                var target = amsCommand.Header.Target;
                // Example: with ServerAddress on port 10000, a frame targeted at the loopback
                // NetId and port 10000 is accepted like one addressed to ServerAddress itself,
                // while a loopback target with port 10001 is not.
                var sendToMe = (target == ServerAddress) || (target.NetId.IsLoopback && target.Port == ServerAddress.Port);
                // data receive? send back to receive task
                if (!sendToMe)
                {
                    // Frames for other targets are dropped; the warning is only written when Debug
                    // logging is on.
                    if ( CanLog(LogLevel.Debug))
                    { 
                        var commandDump = amsCommand.Header.Dump();
                        logger?.LogWarning("OnReceiveAmsCommands(ServerAddress:{ServerAddress},Hint:{debugHint}): AmsCommand is not for me, Header:{Header}, ReadBytes:{ReadBytes}", ServerAddress, debugHint, commandDump, receiveBytes );
                    }
                }
                else
                {
                    // A frame dequeued after cancellation is dropped rather than delivered.
                    if (!connectionShutdown)
                    {
                        // The comparison matches only when StateFlags equals SystemService
                        // exactly; a frame carrying SystemService together with other flags goes
                        // to the observer.
                        if ((int)amsCommand.Header.StateFlags == (int)AmsStateFlags.SystemService)
                        {
                            // System service frames are handled here and never reach the observer.
                            OnAmsSysCommandReceived(amsCommand, (AmsCommandId)amsCommand.Header.CommandId, _connectionCancel.Token);
                        }
                        else
                        {
                            observer.OnNext(amsCommand);
                        }
                    }
                }
            }
            return (connectionShutdown, receiveBytes);
        }



        private void OnAmsSysCommandReceived(TwinCAT.Ams.AmsCommand amsCommand, TwinCAT.Ams.AmsCommandId commandId, CancellationToken cancel)
        {
            // Add and Del map to router Start and Stop notifications and Remove to
            // OnSystemServiceRemoved; AdsCloseConnection and every other id lead to no action.
            switch (commandId)
            {
                case AmsCommandId.Add:
                    OnAmsCommandRouterActivated();
                    break;
                case AmsCommandId.Del:
                    OnAmsCommandRouterShutdown();
                    break;
                case AmsCommandId.Remove:
                    OnAmsCommandSystemRemoved();
                    break;
                case AmsCommandId.AdsCloseConnection:
                    OnAmsCommandCloseConnection();
                    break;
                default:
                    break;
            }
        }

        private void OnAmsCommandRouterActivated()
        {
            OnRouterNotification(AmsRouterState.Start, hUser);
        }

        private void OnAmsCommandRouterShutdown()
        {
            OnRouterNotification(AmsRouterState.Stop, hUser);
        }

        private void OnAmsCommandSystemRemoved()
        {
            OnSystemServiceRemoved();
        }

        private void OnAmsCommandCloseConnection()
        {

        }


        private TwinCAT.Ams.AmsCommand OnReceiveNativeCommand(string debugHint, CancellationToken cancel)
        {
            AmsCommand result = null;
            try
            {
                // Consumes one semaphore count per frame; if the token is cancelled while waiting,
                // Wait throws OperationCanceledException, which is caught below so null is
                // returned.
                _receivedEvent.Wait(cancel); 
                if (!cancel.IsCancellationRequested)
                {
                    lock (_syncReceiver)
                    {
                        // Dequeues only under _syncReceiver, the same lock the callback enqueues under.
                        result = _receivedStack.Dequeue();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                {
                    if (CanLog(LogLevel.Debug))  logger?.LogDebug("Operation canceled");
                }
            }
            return result;
        }

        #endregion AmsCommand Sending

        /// <inheritdoc/>
        protected override Task<ResultValue<AmsAddress>> OnRestartRouterCommunicationAsync(CancellationToken cancel)
        {
            var result = OnRestartRouterCommunication();
            return Task.FromResult(result);
        }

        /// <inheritdoc/>
        protected override ResultValue<AmsAddress> OnRestartRouterCommunication()
        {
            ResultValue<AmsAddress> result = ResultValue<AmsAddress>.Empty;
            // When already connected, returns the current serverAddress without touching the
            // native side.
            if (_isRouterConnected)
            {
                result = ResultValue<AmsAddress>.CreateSuccess(serverAddress);
            }
            else
            {
                _receiveDelegate = OnAmsReceive;
                _routerStateChangedDelegate = OnRouterNotificationEx;
                ushort retPort;
                try
                {
                    // Reconnects with the port value 65535 under the stored portName, using the
                    // same AmsConnectEx to AmsConnect fallback as OnAmsConnect.
                    retPort = TcAmsServerPInvoke.AmsConnectEx(65535, portName, _receiveDelegate, _routerStateChangedDelegate);
                }
                catch (EntryPointNotFoundException)
                {
                    retPort = TcAmsServerPInvoke.AmsConnect(65535, portName, _receiveDelegate);
                    logger?.LogWarning("Not receiving RouterStateChanges because Version of TcAmsServer.dll doesn't support it!");
                }

                if (retPort > 0)
                {
                    // The new address keeps the previous NetId and takes only the port from the
                    // native connect; no address lookup is made here.
                    var address = new AmsAddress(serverAddress.NetId, retPort);
                    result = new ResultValue<AmsAddress>(address);
                    _isRouterConnected = true;
                }
                else
                {
                    // A zero port yields PortNotConnected and leaves _isRouterConnected false.
                    result = ResultValue<AmsAddress>.CreateError(AdsErrorCode.PortNotConnected);
                }
            }

            return result;
        }



        /// <inheritdoc/>
        public override void OnSystemServiceRemoved()
        {
            // Waits up to _sendTimeout for the router notification lock; the using disposes
            // lockResult.sync afterwards.
            var  lockResult = syncRouterNotification.Lock(_sendTimeout);
            using (lockResult.sync)
            {
                // If the lock was not acquired, an error is logged and the disconnect still runs
                // without it.
                if (!lockResult.ack && CanLog(LogLevel.Error)) logger?.LogError("Failed to get RouterNotification lock");
                {
                    // The native port is disconnected and _isRouterConnected cleared before
                    // base.OnSystemServiceRemoved runs, whatever AmsDisconnect returned.
                    AdsErrorCode result = TcAmsServerPInvoke.AmsDisconnect((ushort)serverAddress.Port);
                }

                _isRouterConnected = false;
                base.OnSystemServiceRemoved();
            }
        }

    }
}
