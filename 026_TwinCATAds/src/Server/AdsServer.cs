/*
 * Runs an ADS server on a port of the local AMS router. ConnectServer creates the AmsServer and
 * registers this object as its receiver, after which incoming commands arrive in OnReceivedAsync.
 * That method decodes the little-endian request fields by command id, awaits the matching virtual
 * On* handler and marshals a response, which SendResponseAsync returns to the requester under the
 * same invoke id. Derived classes override the handlers and connection hooks and push device
 * notifications through the protected DeviceNotificationRequest methods. All sending goes through
 * the shared _amsServer, which stays null until the first ConnectServer.
 */
using System;
using System.Buffers.Binary;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TwinCAT.Ams;
using TwinCAT.Router;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Base class of an ADS server: registers its port at the local AMS router (through <see cref="AmsServer"/>),
    /// decodes the ADS requests it receives, hands them to the overridable On* handlers and sends their answers back.
    /// A handler that is not overridden answers <see cref="AdsErrorCode.DeviceServiceNotSupported"/>.
    /// </summary>
    public abstract class AdsServer : IAmsCommandReceiver, IRouterNotificationReceiver, IDisposable
    {
        /// <summary>
        /// The port asked for at construction. Once connected, ServerPort reports the port from the
        /// router's address instead.
        /// </summary>
        private readonly ushort _port;
        private readonly string _portName;
        private readonly ILogger? _logger;
        /// <summary>
        /// Created by ConnectServer and kept after Disconnect. Null means the server was never
        /// connected, so sends answer PortNotConnected and notification requests throw.
        /// </summary>
        private AmsServer? _amsServer;
        /// <summary>
        /// Makes Dispose(bool) run its work only once.
        /// </summary>
        private bool _disposed;

        protected AdsServer(ushort port, string portName, ILogger? logger)
        {
            _port = port;
            _portName = portName;
            _logger = logger;
        }

        protected AdsServer(ushort port, string portName) : this(port, portName, null)
        {
        }

        /// <summary>The logger handed in (may be null).</summary>
        protected ILogger? Logger => _logger;

        /// <summary>The AMS address of the server (null before it is connected).</summary>
        public AmsAddress ServerAddress => _amsServer?.ServerAddress;

        /// <summary>The name of the server port.</summary>
        public string ServerName => _portName;

        /// <summary>The port of the server (the requested one until connected).</summary>
        public ushort ServerPort => (ushort)(ServerAddress?.Port ?? _port);

        /// <summary>
        /// True only when an AmsServer exists and reports its port as connected.
        /// </summary>
        public bool IsConnected => _amsServer is not null && _amsServer.IsServerConnected;

        #region Connection

        /// <summary>
        /// Registers the port at the router and starts receiving requests.
        /// </summary>
        /// <returns>The registered port.</returns>
        public ushort ConnectServer()
        {
            // A second call while connected creates nothing and returns the current port.
            if (IsConnected)
            {
                return ServerPort;
            }
            // When not connected, a new AmsServer is built on each call, replacing any earlier
            // one.
            _amsServer = new AmsServer(_port, _portName, null, null);
            // This object is registered as receiver before the port is connected, so the receiver
            // is already set when the port comes up.
            _amsServer.RegisterReceiver(this);
            // The port returned by the AmsServer is also this method's result.
            var port = _amsServer.ConnectServer();
            // Both hooks run only after the AmsServer connection has returned; if ConnectServer
            // throws, they are skipped.
            OnBeforeConnected();
            OnConnected();
            _logger?.LogInformation("AdsServer '{Name}' connected ({Address})", _portName, ServerAddress);
            return port;
        }

        /// <summary>Runs when the port is registered, before the server counts as connected.</summary>
        protected virtual void OnBeforeConnected()
        {
        }

        /// <summary>Runs when the server is connected.</summary>
        protected virtual void OnConnected()
        {
        }

        /// <summary>Runs before the port is unregistered; false keeps the server connected.</summary>
        protected virtual bool OnDisconnect() => true;

        /// <summary>Unregisters the port from the router.</summary>
        public bool Disconnect()
        {
            // When not connected, the result is false and OnDisconnect is not called.
            if (!IsConnected)
            {
                return false;
            }
            // A derived class can veto by returning false, which leaves the port registered.
            if (!OnDisconnect())
            {
                return false;
            }
            _amsServer!.Disconnect();
            _logger?.LogInformation("AdsServer '{Name}' disconnected", _portName);
            return true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call does any work. With disposing true it tries to disconnect, and it
        /// logs and swallows an AmsServerException so that the InternalImplementation is still
        /// disposed. Other exceptions from Disconnect or OnDisconnect escape and skip that
        /// disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (disposing)
            {
                try
                {
                    Disconnect();
                }
                catch (AmsServerException ex)
                {
                    _logger?.LogWarning(ex, "Disconnect of AdsServer '{Name}' failed", _portName);
                }
                (_amsServer?.InternalImplementation as IDisposable)?.Dispose();
            }
        }

        #endregion

        #region Router notifications

        /// <summary>
        /// Router state changes and the removal of the system service are only logged at debug
        /// level here; derived classes override these methods to react.
        /// </summary>
        public virtual void OnRouterNotification(AmsRouterState state, nint hUser)
        {
            _logger?.LogDebug("AdsServer '{Name}': router state {State}", _portName, state);
        }

        public virtual void OnSystemServiceRemoved()
        {
            _logger?.LogDebug("AdsServer '{Name}': system service removed", _portName);
        }

        #endregion

        #region Receiving

        /// <summary>
        /// Decodes one received AMS command, calls its handler and sends the answer.
        /// </summary>
        public async Task<AdsErrorCode> OnReceivedAsync(AmsCommand frame, CancellationToken cancel)
        {
            // The returned code is the result of sending the reply, not the handler's error code;
            // the handler's error travels inside the reply.
            var header = frame.Header;
            if (!header.IsRequest)
            {
                // answers to requests of this server (e.g. device notifications) need no handling
                return AdsErrorCode.NoError;
            }

            var request = frame.Data;
            // HUser carries the invoke id. It is passed to the handlers and copied into the reply
            // header so the requester can match the answer.
            var invokeId = header.HUser;
            var sender = header.Sender;
            ITcAdsHeader responseHeader;
            // Stays empty for commands whose reply is only a header: write, read state, write
            // control, and adding or deleting a notification.
            ReadOnlyMemory<byte> responseData = ReadOnlyMemory<byte>.Empty;

            try
            {
                // Each case reads fixed little-endian offsets from the request. A request shorter
                // than its case needs makes Read or Slice throw, and the catch turns that into an
                // InternalError reply.
                switch ((AmsCommandId)header.CommandId)
                {
                    case AmsCommandId.AdsReadDeviceInfo:
                        {
                            var r = await OnReadDeviceInfoAsync(sender, invokeId, cancel).ConfigureAwait(false);
                            // Reply layout: 4-byte error code, version byte, revision byte, 2-byte
                            // build and a 16-byte name. This case sends that layout as it is,
                            // without the generic response header used below.
                            var data = new byte[4 + 4 + 16];
                            BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)r.ErrorCode);
                            if (r.Succeeded)
                            {
                                data[4] = r.Version.Version;
                                data[5] = r.Version.Revision;
                                BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(6), r.Version.Build);
                                var name = System.Text.Encoding.ASCII.GetBytes(r.Name ?? string.Empty);
                                // At most 15 ASCII bytes are copied, so the last of the 16 name
                                // bytes stays zero; a 20-character name, for example, is cut to
                                // its first 15. On failure everything after the error code stays
                                // zero.
                                name.AsSpan(0, Math.Min(name.Length, 15)).CopyTo(data.AsSpan(8));
                            }
                            return await SendResponseAsync(header, data, cancel).ConfigureAwait(false);
                        }
                    case AmsCommandId.AdsRead:
                        {
                            var span = request.Span;
                            // Request layout: index group at 0, index offset at 4, read length at
                            // 8.
                            var r = await OnReadAsync(sender, invokeId, Read(span, 0), Read(span, 4), (int)Read(span, 8), cancel).ConfigureAwait(false);
                            // A failed read sends no data, so the length in the header is 0.
                            responseData = r.Succeeded ? r.Data : ReadOnlyMemory<byte>.Empty;
                            responseHeader = new AdsReadResponseHeader(r.ErrorCode, (uint)responseData.Length);
                            break;
                        }
                    case AmsCommandId.AdsWrite:
                        {
                            var span = request.Span;
                            // Request layout: index group at 0, index offset at 4, length at 8,
                            // data from 12. Only length bytes are handed on, even if more follow.
                            var length = (int)Read(span, 8);
                            var r = await OnWriteAsync(sender, invokeId, Read(span, 0), Read(span, 4), request.Slice(12, length), cancel).ConfigureAwait(false);
                            responseHeader = new AdsWriteResponseHeader(r.ErrorCode);
                            break;
                        }
                    case AmsCommandId.AdsReadState:
                        {
                            var r = await OnReadDeviceStateAsync(sender, invokeId, cancel).ConfigureAwait(false);
                            responseHeader = new AdsReadStateResponseHeader(r.ErrorCode, (ushort)r.State.AdsState, (ushort)r.State.DeviceState);
                            break;
                        }
                    case AmsCommandId.AdsWriteControl:
                        {
                            var span = request.Span;
                            // Request layout: ADS state in 2 bytes, device state in 2 bytes, data
                            // length at 4, data from 8.
                            var adsState = (AdsState)BinaryPrimitives.ReadInt16LittleEndian(span);
                            var deviceState = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(2));
                            var length = (int)Read(span, 4);
                            var r = await OnWriteControlAsync(sender, invokeId, new StateInfo(adsState, deviceState), request.Slice(8, length), cancel).ConfigureAwait(false);
                            responseHeader = new AdsWriteControlResponseHeader(r.ErrorCode);
                            break;
                        }
                    case AmsCommandId.AdsAddDeviceNotification:
                        {
                            var span = request.Span;
                            // Request layout: index group at 0, index offset at 4, length at 8,
                            // transmission mode at 12, max delay at 16, cycle time at 20.
                            var mode = (AdsTransMode)Read(span, 12);
                            // The max delay is divided by 10000 in every mode, so 1000000 becomes
                            // 100; the integer division drops any remainder.
                            var maxDelay = (int)Read(span, 16) / 10000;
                            var cycleTime = (int)Read(span, 20);
                            // The cycle time is scaled the same way, except in the two InContext
                            // modes, which keep the raw value. For example, 500000 becomes 50 in
                            // other modes but stays 500000 for CyclicInContext.
                            if (mode != AdsTransMode.CyclicInContext && mode != AdsTransMode.OnChangeInContext)
                            {
                                cycleTime /= 10000;
                            }
                            var settings = new NotificationSettings(mode, cycleTime, maxDelay);
                            // The requester is passed both as sender and as the notification
                            // receiver.
                            var r = await OnAddDeviceNotificationAsync(sender, invokeId, Read(span, 0), Read(span, 4), (int)Read(span, 8), sender, settings, cancel).ConfigureAwait(false);
                            responseHeader = new AdsAddDeviceNotificationResponseHeader(r.ErrorCode, r.Handle);
                            break;
                        }
                    case AmsCommandId.AdsDeleteDeviceNotification:
                        {
                            // Request layout: the notification handle at 0.
                            var r = await OnDeleteDeviceNotificationAsync(sender, invokeId, Read(request.Span, 0), cancel).ConfigureAwait(false);
                            responseHeader = new AdsDeleteDeviceNotificationResponseHeader(r.ErrorCode);
                            break;
                        }
                    case AmsCommandId.AdsReadWrite:
                        {
                            var span = request.Span;
                            // Request layout: index group at 0, index offset at 4, read length at
                            // 8, write length at 12, write data from 16.
                            var writeLength = (int)Read(span, 12);
                            var r = await OnReadWriteAsync(sender, invokeId, Read(span, 0), Read(span, 4), (int)Read(span, 8), request.Slice(16, writeLength), cancel).ConfigureAwait(false);
                            responseData = r.Succeeded ? r.Data : ReadOnlyMemory<byte>.Empty;
                            responseHeader = new AdsReadWriteResponseHeader(r.ErrorCode, (uint)responseData.Length);
                            break;
                        }
                    default:
                        // Unknown command ids get an error reply with DeviceServiceNotSupported,
                        // and no handler is called.
                        return await SendAsync(new AmsErrorResponse(header, AdsErrorCode.DeviceServiceNotSupported), cancel).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught: it propagates to the caller and no reply is sent.
                // Any other exception from decoding or from a handler is logged and answered with
                // InternalError.
                _logger?.LogError(ex, "AdsServer '{Name}': handling of {Command} failed", _portName, header.Dump());
                return await SendAsync(new AmsErrorResponse(header, AdsErrorCode.InternalError), cancel).ConfigureAwait(false);
            }

            // The reply payload is the marshalled response header followed by the data. Marshal
            // returns the number of bytes written, which is where the data starts.
            var payload = new byte[responseHeader.MarshalSize + responseData.Length];
            int offset = responseHeader.Marshal(payload);
            responseData.Span.CopyTo(payload.AsSpan(offset));
            return await SendResponseAsync(header, payload, cancel).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads 4 bytes little-endian at offset. If fewer than 4 bytes remain, Slice throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static uint Read(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));

        private Task<AdsErrorCode> SendResponseAsync(AmsHeader request, byte[] payload, CancellationToken cancel)
        {
            // The request's sender becomes the target and its target the sender, matching the
            // target-then-sender order used for notifications. The response flag is set, the error
            // field is 0 and HUser is kept as the invoke id.
            var header = new AmsHeader(request.Sender, request.Target, request.CommandId, AmsStateFlags.MaskAdsResponse, (uint)payload.Length, 0, request.HUser);
            return SendAsync(new AmsCommand(header, payload), cancel);
        }

        private Task<AdsErrorCode> SendAsync(AmsCommand command, CancellationToken cancel)
        {
            // Without an AmsServer no send is attempted, and PortNotConnected is returned.
            if (_amsServer is null)
            {
                return Task.FromResult(AdsErrorCode.PortNotConnected);
            }
            return _amsServer.SendAsync(command, cancel);
        }

        #endregion

        #region Handlers

        /// <summary>
        /// The default device info answers success with the port name and version 1.0.0. Every
        /// other default handler answers DeviceServiceNotSupported.
        /// </summary>
        protected virtual Task<ResultDeviceInfo> OnReadDeviceInfoAsync(AmsAddress sender, uint invokeId, CancellationToken cancel)
            => Task.FromResult(new ResultDeviceInfo(AdsErrorCode.NoError, _portName, new AdsVersion(1, 0, 0), invokeId));

        protected virtual Task<ResultReadBytes> OnReadAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
            => Task.FromResult(ResultReadBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));

        protected virtual Task<ResultWrite> OnWriteAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
            => Task.FromResult(ResultWrite.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));

        protected virtual Task<ResultReadWriteBytes> OnReadWriteAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
            => Task.FromResult(ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));

        protected virtual Task<ResultReadDeviceState> OnReadDeviceStateAsync(AmsAddress sender, uint invokeId, CancellationToken cancel)
            => Task.FromResult(ResultReadDeviceState.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));

        protected virtual Task<ResultAds> OnWriteControlAsync(AmsAddress sender, uint invokeId, StateInfo state, ReadOnlyMemory<byte> data, CancellationToken cancel)
            => Task.FromResult(ResultAds.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));

        protected virtual Task<ResultHandle> OnAddDeviceNotificationAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int dataLength, AmsAddress receiver, NotificationSettings settings, CancellationToken cancel)
            => Task.FromResult(ResultHandle.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));

        protected virtual Task<ResultAds> OnDeleteDeviceNotificationAsync(AmsAddress sender, uint invokeId, uint notificationHandle, CancellationToken cancel)
            => Task.FromResult(ResultAds.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));

        #endregion

        #region Device notifications

        /// <summary>
        /// Builds a request from ServerAddress to receiver with the request flag set. The
        /// marshalled stamps follow the request header, whose length field holds the stamp byte
        /// count plus 4.
        /// </summary>
        private AmsCommand CreateDeviceNotification(AmsAddress receiver, uint invokeId, uint numStampHeaders, NotificationSamplesStamp[] stampHeaders)
        {
            var stamps = StampHeaderMarshaller.Marshal(stampHeaders);
            var requestHeader = new AdsDeviceNotificationRequestHeader((uint)stamps.Length + 4, numStampHeaders);
            var payload = new byte[requestHeader.MarshalSize + stamps.Length];
            int offset = requestHeader.Marshal(payload);
            stamps.CopyTo(payload.AsSpan(offset));
            var header = new AmsHeader(receiver, ServerAddress, (ushort)AmsCommandId.AdsDeviceNotification, AmsStateFlags.MaskAdsRequest, (uint)payload.Length, 0, invokeId);
            return new AmsCommand(header, payload);
        }

        /// <summary>Sends a device notification request (the samples of the stamps) to <paramref name="receiver"/>.</summary>
        protected AdsErrorCode DeviceNotificationRequestSync(AmsAddress receiver, uint invokeId, uint numStampHeaders, NotificationSamplesStamp[] stampHeaders)
        {
            // Throws ServerNotConnectedException only while no AmsServer has been created.
            // Otherwise the call waits until SendSync returns.
            if (_amsServer is null)
            {
                throw new ServerNotConnectedException();
            }
            return _amsServer.SendSync(CreateDeviceNotification(receiver, invokeId, numStampHeaders, stampHeaders));
        }

        /// <summary>Sends a device notification request (the samples of the stamps) to <paramref name="receiver"/>.</summary>
        protected Task<AdsErrorCode> DeviceNotificationRequestAsync(AmsAddress receiver, uint invokeId, uint numStampHeaders, NotificationSamplesStamp[] stampHeaders, CancellationToken cancel)
        {
            // The method is not async, so the exception is thrown directly to the caller rather
            // than returned as a faulted task.
            if (_amsServer is null)
            {
                throw new ServerNotConnectedException();
            }
            return _amsServer.SendAsync(CreateDeviceNotification(receiver, invokeId, numStampHeaders, stampHeaders), cancel);
        }

        #endregion
    }
}
