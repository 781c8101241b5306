/*
 * Reads one complete AMS/TCP frame from a connection's stream on each call. It reads the
 * fixed-size header, adds the header's cbSize to get the frame length, and reads the rest into a
 * buffer that starts at no more than 64 KiB and doubles as it fills. It then unmarshals the whole
 * buffer into a TcpFrame. A missing or disconnected socket, cancellation, and exceptions during
 * the read are logged and turned into a null result, which AmsFrameObservable treats as end of
 * stream.
 */
namespace TwinCAT.Ads.TcpRouter
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT.Ads.Internal;
    using TwinCAT.Ams;
    using Microsoft.Extensions.Logging;

    internal class AmsFrameReceiver
    {
        /// <summary>
        /// Upper bound on the first allocation; a frame no larger than this is read into a single
        /// buffer with no resizing.
        /// </summary>
        private const int InitialFrameBufferSize = 64 * 1024;

        private TcpClientConnectionInfo _connectionInfo;
        private string _debugHint;
        private ILogger _logger;

        internal AmsFrameReceiver(
            TcpClientConnectionInfo info, 
            string debugHint, 
            ILogger logger
            )
        {
            _connectionInfo = info;
            _debugHint = debugHint;
            _logger = logger;
        }

        bool CanLog(LogLevel level) => _logger?.IsEnabled(level) == true;

        public async Task<TcpFrame> ReadAsync(CancellationToken cancel)
        {
            // Set only by the final unmarshal, so every early return and every caught exception
            // yields null.
            var receivedFrame = (TcpFrame)null;

            var socket = _connectionInfo.Socket;
            if (socket is null || !socket.Connected)
            {
                if (CanLog(LogLevel.Debug)) _logger?.LogDebug("AmsFrameReceiver::ReadAsync({Hint}). Socket is not connected. Cannot read!", _debugHint);
                return null;
            }
            // Evaluated outside the try block, so an exception here reaches the caller instead of
            // becoming null; the text is kept for the closing log line.
            var remoteEndPointSpec = socket.RemoteEndPoint.ToString();

            // These counters only feed the log messages; headers and frames are each at most 1 per
            // call.
            var readBytes = 0;
            int totalReadBytes = 0;
            int readHeaders = 0;
            int readFrames = 0;
            try
            {
                if (cancel.IsCancellationRequested)
                {
                    return null; 
                }
                var stream = _connectionInfo.GetStream();

                var headerBuffer = new byte[TcpHeader.MarshalSize];

                readBytes = await stream.ReadExactBytesAsync(headerBuffer, 0, headerBuffer.Length, _debugHint, _logger, cancel).ConfigureAwait(false);
                totalReadBytes += readBytes;

                var headerBytesRead = TcpHeaderMarshaller.Unmarshal(headerBuffer.AsSpan(), out var amsTcpHeader);
                readHeaders++;
                // cbSize counts the bytes after the header, so the full frame is the header plus
                // cbSize; with cbSize 0 the loop below is skipped and the buffer holds only the
                // header.
                var frameSize = TcpHeader.MarshalSize + amsTcpHeader.cbSize;
                var payloadBuffer = new byte[Math.Min(frameSize, InitialFrameBufferSize)];

                // The header goes to the front of the buffer because the frame is unmarshalled
                // from byte 0, header included.
                headerBuffer.CopyTo(payloadBuffer.AsMemory(0, TcpHeader.MarshalSize));

                // The buffer grows with the data actually received instead of being sized up front from the header.
                long offset = TcpHeader.MarshalSize;
                // Each pass requests every byte up to the buffer's current end and advances offset
                // by that requested count, not by readBytes, so it relies on ReadExactBytesAsync
                // filling the whole range.
                while (offset < frameSize)
                {
                    if (offset == payloadBuffer.Length)
                    {
                        // Doubles the buffer, capped at frameSize: for cbSize 200000 the buffer
                        // goes from 65536 to 131072 and then to frameSize, with one read per size.
                        Array.Resize(ref payloadBuffer, (int)Math.Min(frameSize, (long)payloadBuffer.Length * 2));
                    }
                    var count = payloadBuffer.Length - (int)offset;
                    readBytes = await stream.ReadExactBytesAsync(payloadBuffer, (int)offset, count, _debugHint, _logger, cancel).ConfigureAwait(false);
                    totalReadBytes += readBytes;
                    offset += count;
                }
                var payloadBytesRead = TcpFrameMarshaller.Unmarshal(payloadBuffer.AsSpan(), out receivedFrame);
                readFrames++;
            }
            catch (ObjectDisposedException odex)
            {
                // Disposal of the stream or socket during the read is logged only at Debug and
                // ends this read with null.
                if (CanLog(LogLevel.Debug)) _logger?.LogDebug("AmsFrameReceiver::ReadAsync Object '{ObjectName}' disposed ({Hint}: ReadBytes:{ReadBytes} ReadFrames:{ReadFrames} ReadHeaders:{ReadHeaders}).", odex.ObjectName, _connectionInfo.DebugHint, totalReadBytes, readFrames, readHeaders);
            }
            catch (OperationCanceledException oce)
            {
                if (CanLog(LogLevel.Debug)) _logger?.LogDebug(oce.Message);
                if (CanLog(LogLevel.Debug)) _logger?.LogDebug("AmsFrameReceiver::ReadAsync Operation canceled ({DebugHint}: ReadBytes:{ReadBytes} ReadFrames:{ReadFrames} ReadHeaders:{ReadHeaders}).", _connectionInfo.DebugHint, totalReadBytes, readFrames, readHeaders);
            }
            catch (IOException ioex)
            {
                if (ioex.InnerException is SocketException sex)
                {
                    var level = LogLevel.Warning;
                    // Aborted and reset connections are logged at Debug as ordinary disconnects;
                    // every other socket error is logged as a warning.
                    switch (sex.SocketErrorCode)
                    {
                        case SocketError.ConnectionAborted:
                            level = LogLevel.Debug;
                            break;
                        case SocketError.ConnectionReset:
                            level = LogLevel.Debug;
                            break;
                        default:
                            level = LogLevel.Warning;
                            break;
                    }
                    if (CanLog(level)) _logger?.Log(level, "AmsFrameReceiver::ReadAsync SocketErrorCode: {SocketErrorCode} ({Hint}: ReadBytes:{ReadBytes} ReadFrames:{ReadFrames} ReadHeaders:{ReadHeaders}).", sex.SocketErrorCode, _connectionInfo.DebugHint, totalReadBytes, readFrames, readHeaders);
                }
                else
                {
                    if (CanLog(LogLevel.Warning)) _logger?.LogWarning(ioex, "TcpClientAmsMessageReceiver::readCommandFromStreamAsync ({Hint}: ReadBytes:{ReadBytes} ReadFrames:{ReadFrames} ReadHeaders{ReadHeaders}) failed with Exception: {ExceptionType}, Message: {Message}", _connectionInfo.DebugHint, totalReadBytes, readFrames, readHeaders, ioex.GetType(), ioex.Message);
                }
            }
            catch (Exception ex)
            {
                // Any other failure is also swallowed here, including errors from the marshallers,
                // so the caller sees null.
                if (CanLog(LogLevel.Warning)) _logger?.LogWarning(ex, "TcpClientAmsMessageReceiver::readCommandFromStreamAsync ({Hint}: ReadBytes:{ReadBytes} ReadFrames:{ReadFrames} ReadHeaders{ReadHeaders}) failed with Exception: {ExceptionType}, Message: {Message}", _connectionInfo.DebugHint, totalReadBytes, readFrames, readHeaders, ex.GetType().Name, ex.Message);
            }

            // Logged for every null result, whatever the cause, naming the peer captured before
            // the read.
            if (receivedFrame is null && CanLog(LogLevel.Debug)) _logger?.LogDebug("TcpClientAmsMessageReceiver::readCommandFromStreamAsync {DebugHint} closed (ReadBytes:{ReadBytes} ReadFrames:{ReadFrames} ReadHeaders{ReadHeaders}). The Remote socket RemoteEndPoint: {Address} was closed by the remote System!", _connectionInfo.DebugHint, totalReadBytes, readFrames, readHeaders, remoteEndPointSpec);
            return receivedFrame;
        }
    }
}
