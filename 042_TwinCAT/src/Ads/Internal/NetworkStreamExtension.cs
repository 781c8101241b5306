/*
 * Extension methods that keep reading a stream until a requested number of bytes has arrived,
 * because one Read call may return fewer bytes than asked. The async variant throws
 * OperationCanceledException when the stream ends or the token is cancelled. Both synchronous
 * variants instead stop early and return the partial count, logging a warning when the shortfall
 * was not caused by cancellation. Callers of the synchronous methods must therefore compare the
 * returned count with the length they asked for.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TwinCAT.Ads.Tracing;

namespace TwinCAT.Ads.Internal
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class NetworkStreamExtension
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static async Task<int> ReadExactBytesAsync(this Stream stream, byte[] buffer, int offset, int length, string debugHint, ILogger? logger, CancellationToken cancel)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            var thread_id = Thread.CurrentThread.ManagedThreadId;
            var toRead = length;
            var read = 0;
            while (toRead > 0)
            {
                var currentRead = 0;
                // ReadAsync may return any count from 1 up to toRead, so the slice always starts
                // right after the bytes already filled.
                currentRead = await stream.ReadAsync(buffer.AsMemory(read + offset, toRead), cancel).ConfigureAwait(false);
                read += currentRead;
                toRead -= currentRead;

                // A zero-byte read means the stream has ended, so no more bytes can come; without
                // this check the loop would spin forever.
                if (currentRead == 0)
                {
                    throw new OperationCanceledException($"NetworkStream '{debugHint}' was closed from external side! (BytesRead: {currentRead})");
                }
                // The token is checked after every partial read, so a cancellation stops the loop
                // even while data is still arriving.
                if (cancel.IsCancellationRequested)
                {
                    throw new OperationCanceledException($"NetworkStream '{debugHint}' was closed by internal cancellation token! (BytesRead: {currentRead})", cancel);
                }
            }
            if (toRead != 0)
            {
                if (!cancel.IsCancellationRequested)
                {
                    logger?.LogWarning("[ReadExactBytesAsync] Length of bytes read with mismatching requested length in NetworkStream '{debugHint}' (ThreadId: {Thread})", debugHint, thread_id);
                }
            }
            return read;
        }

        /// <summary>
        /// Unlike the async variant, stream end, I/O errors and cancellation end the loop without
        /// throwing; the method returns how many bytes landed in buffer starting at offset.
        /// </summary>
        public static int ReadExactBytes(this Stream stream, byte[] buffer, int offset, int length, string debugHint, ILogger? logger, CancellationToken cancel)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            var thread_id = Thread.CurrentThread.ManagedThreadId;
            var toRead = length;
            var read = 0;
            while (toRead > 0)
            {
                // Checked before each blocking Read, since the token is not passed to Read and
                // cannot interrupt it.
                if (cancel.IsCancellationRequested)
                {
                    break;
                }
                var currentRead = 0;
                try
                {
                    currentRead = stream.Read(buffer, read + offset, toRead);
                    // End of stream: leave with the partial count.
                    if (currentRead == 0)
                    {
                        break;
                    }
                }
                catch (IOException ex)
                {
                    // If the token is already cancelled, the IOException is treated as a result of
                    // that cancellation and is not logged.
                    if (cancel.IsCancellationRequested)
                    {
                        break;
                    }
                    else
                    {
                        logger?.LogWarning("[ReadExactBytes] IOException: {Message}. Opposite side disconnected (ThreadId: {Thread}) ?", ex.Message, thread_id);
                        break;
                    }
                }
                catch (InvalidOperationException ioex)
                {
                    logger?.LogWarning("[ReadExactBytes] {Type} {Message} in NetworkStream '{Hint}' (ThreadId: {Thread})", ioex.GetType(), ioex.Message, debugHint, thread_id);
                    break;
                }
                read += currentRead;
                toRead -= currentRead;
            }
            // Example: length 8 and the peer closes after 5 bytes, so 5 is returned and the
            // warning is logged; a shortfall caused by cancellation is not logged.
            if (toRead != 0)
            {
                if (!cancel.IsCancellationRequested)
                {
                    logger?.LogWarning("[ReadExactBytes] Length of bytes read with mismatching requested length in NetworkStream '{debugHint}' (ThreadId: {Thread})", debugHint, thread_id);
                }
            }
            return read;
        }

        /// <summary>
        /// Same loop as the array overload, but the target length is buffer.Length and each read
        /// fills buffer.Slice(read).
        /// </summary>
        public static int ReadExactBytes(this Stream stream, Span<byte> buffer, string debugHint, ILogger? logger, CancellationToken cancel)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            var thread_id = Thread.CurrentThread.ManagedThreadId;
            var toRead = buffer.Length;
            var read = 0;
            while (toRead > 0)
            {
                if (cancel.IsCancellationRequested)
                {
                    break;
                }
                var currentRead = 0;
                try
                {
                    currentRead = stream.Read(buffer.Slice(read));
                    if (currentRead == 0)
                    {
                        break;
                    }
                }
                catch (IOException ex)
                {
                    if (cancel.IsCancellationRequested)
                    {
                        break;
                    }
                    else
                    {
                        logger?.LogWarning("[ReadExactBytes] IOException: {Message}. Opposite side disconnected (ThreadId: {Thread}) ?", ex.Message, thread_id);
                        break;
                    }
                }
                catch (InvalidOperationException ioex)
                {
                    logger?.LogWarning("[ReadExactBytes] {Type} {Message} in NetworkStream '{Hint}' (ThreadId: {Thread})", ioex.GetType(), ioex.Message, debugHint, thread_id);
                    break;
                }
                read += currentRead;
                toRead -= currentRead;
            }
            if (toRead != 0)
            {
                if (!cancel.IsCancellationRequested)
                {
                    logger?.LogWarning("[ReadExactBytes] Length of bytes read with mismatching requested length in NetworkStream '{debugHint}' (ThreadId: {Thread})", debugHint, thread_id);
                }
            }
            return read;
        }
    }
}
