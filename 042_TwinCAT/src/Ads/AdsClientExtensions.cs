/*
 * Extension methods on IAdsConnection that wrap plain ADS reads and read-writes in three recovery
 * patterns: growing the read buffer when the retry helper reports an invalid block size, trying a
 * second offset when the first call fails in a way a predicate accepts, and repeating a failed
 * call with an optional pause. Each pattern comes as an async and a blocking variant, and the
 * short overloads only fix defaults before delegating to the full ones. The full overloads pass
 * the connection call to the pattern as a delegate, so the retry or fallback logic decides when
 * and how often it runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads;

public static class AdsClientExtensions
{
    /// <summary>
    /// Predicate that accepts a result when its error code's CanRetry() reports true; it has the
    /// shape of the shouldRepeat argument of RepeatedReadAsync.
    /// </summary>
    public static Func<ResultAds, bool> CanRetry = (r) => r.ErrorCode.CanRetry();

    /// <summary>
    /// Starts with a 4096-byte buffer, allows at most 3 tries and multiplies the size by 15 after
    /// each size error, so the attempts use 4096, 61440 and 921600 bytes.
    /// </summary>
    public static Task<ResultReadWriteBytes> RepeatedExtendingBufferReadWriteAsync(
        this IAdsConnection connection,
        uint indexGroup,
        uint indexOffset,
        ReadOnlyMemory<byte> writeBuffer,
        CancellationToken cancel)
    {
        const int defaultBufferSize = 4096;
        const int maxRepeats = 3;

        return RepeatedExtendingBufferReadWriteAsync(
            connection: connection,
            indexGroup: indexGroup,
            indexOffset: indexOffset,
            writeBuffer: writeBuffer,
            maxRepeats: maxRepeats,
            initalReadBufferSize: defaultBufferSize,
            getNextBufferSize: (lastBufferSize) => lastBufferSize * 15,
            cancel: cancel);
    }

    /// <summary>
    /// Reads into a fresh buffer on every attempt and enlarges it whenever the retry helper reports
    /// an invalid block size. On success the caller gets the bytes read into the array of the last
    /// attempt; on failure no buffer is handed out.
    /// </summary>
    public static async Task<ResultReadWriteBytes> RepeatedExtendingBufferReadWriteAsync(
        this IAdsConnection connection,
        uint indexGroup,
        uint indexOffset,
        ReadOnlyMemory<byte> writeBuffer,
        int maxRepeats,
        int initalReadBufferSize,
        Func<int, int> getNextBufferSize,
        CancellationToken cancel)
    {
        // Both locals are captured by the two lambdas below, which share them across attempts: the
        // size handler raises readBufferSize and the next read allocates an array of that size and
        // stores it in readBuffer.
        var readBufferSize = initalReadBufferSize;
        byte[]? readBuffer = null;

        // Each call allocates a new array, so after the retry helper returns, readBuffer refers to
        // the array of the last attempt and earlier arrays are dropped.
        Func<CancellationToken, Task<ResultRead>> readOperation = async (CancellationToken cancel) =>
        {
            // We need a new buffer each time, because the communication
            // might have be cancelled due to a timeout.
            // In that case we loos ownership of borrowed bytes.
            readBuffer = new byte[readBufferSize];
            return await connection.ReadWriteAsync(
                indexGroup: indexGroup,
                indexOffset: indexOffset,
                readBuffer: readBuffer.AsMemory(),
                writeBuffer: writeBuffer,
                cancel: cancel)
                .ConfigureAwait(false);
        };
        // Only changes the size for the next attempt and does not read, so the retry helper must
        // call readOperation again for it to have any effect.
        var sizeErrorOperation = () =>
        {
            // Increase the buffer size and try again
            readBufferSize = getNextBufferSize(readBufferSize);
        };

        // retryOnAllErrors is false, so only size errors are retried; other errors end up in
        // result.ErrorCode and are mapped below.
        var result = await CommunicationRetry.RetryOnInvalidBlockSizeAsync(
            readFunction: readOperation,
            maxTries: maxRepeats,
            invalidSizeHandler: sizeErrorOperation,
            retryOnAllErrors: false,
            cancel: cancel)
            .ConfigureAwait(false);

        // readBuffer is non-null here because a success means readOperation ran at least once. If
        // the last attempt read 100 bytes into a 61440-byte array, the caller gets a 100-byte
        // slice.
        if (result.Succeeded)
        {
            // Only the bytes the last attempt read, not the whole allocated array.
            return ResultReadWriteBytes.CreateSuccess(
                data: readBuffer.AsMemory(0, result.ReadBytes),
                invokeId: result.InvokeId);
        }
        else
        {
            // there was an error, don't provide the buffer
            return ResultReadWriteBytes.CreateError(
                errorCode: result.ErrorCode,
                invokeId: result.InvokeId);
        }
    }

    /// <summary>
    /// Same defaults as the async overload: 4096 bytes at first, at most 3 tries, and 15 times the
    /// size after each size error.
    /// </summary>
    public static ResultReadWriteBytes RepeatedExtendingBufferReadWrite(
        this IAdsConnection connection,
        uint indexGroup,
        uint indexOffset,
        ReadOnlyMemory<byte> writeBuffer)
    {
        const int defaultBufferSize = 4096;
        const int maxRepeats = 3;

        return RepeatedExtendingBufferReadWrite(
            connection: connection,
            indexGroup: indexGroup,
            indexOffset: indexOffset,
            writeBuffer: writeBuffer,
            maxRepeats: maxRepeats,
            initialReadBufferSize: defaultBufferSize,
            getNextBufferSize: (lastBufferSize) => lastBufferSize * 15);
    }

    /// <summary>
    /// Blocking counterpart of the async buffer-growing read-write, with the same shared size and
    /// buffer state but no cancellation token.
    /// </summary>
    public static ResultReadWriteBytes RepeatedExtendingBufferReadWrite(
        this IAdsConnection connection,
        uint indexGroup,
        uint indexOffset,
        ReadOnlyMemory<byte> writeBuffer,
        int maxRepeats,
        int initialReadBufferSize,
        Func<int, int> getNextBufferSize)
    {
        var readBufferSize = initialReadBufferSize;
        byte[]? readBuffer = null;

        // TryReadWrite reports its outcome as an error code and an out byte count instead of
        // throwing. Both go into a ResultRead so the retry helper can inspect the error code and
        // the caller can slice the buffer.
        var readOperation = () =>
        {
            // We need a new buffer each time, because the communication
            // might have be cancelled due to a timeout.
            // In that case we loos ownership of borrowed bytes.
            readBuffer = new byte[readBufferSize];
            var result = connection.TryReadWrite(
                indexGroup: indexGroup,
                indexOffset: indexOffset,
                readBuffer: readBuffer.AsMemory(),
                writeBuffer: writeBuffer,
                out var readBytes);

            return new ResultRead(result, readBytes);
        };
        var sizeErrorOperation = () =>
        {
            // Increase the buffer size and try again
            readBufferSize = getNextBufferSize(readBufferSize);
        };

        // retryOnAllErrors is false, so only size errors lead to another attempt. Any other error
        // is returned in result.ErrorCode.
        var result = CommunicationRetry.RetryOnInvalidBlockSize(
            readFunction: readOperation,
            maxTries: maxRepeats,
            invalidSizeHandler: sizeErrorOperation,
            retryOnAllErrors: false);

        if (result.Succeeded)
        {
            // The returned memory covers only the bytes of the last attempt, not the whole array
            // allocated for it.
            return ResultReadWriteBytes.CreateSuccess(
                data: readBuffer.AsMemory(0, result.ReadBytes),
                invokeId: result.InvokeId);
        }
        else
        {
            // there was an error, don't provide the buffer
            return ResultReadWriteBytes.CreateError(
                errorCode: result.ErrorCode,
                invokeId: result.InvokeId);
        }
    }

    /// <summary>
    /// The fallback reads the same index group at fallbackOffset into the same buffer. It is
    /// wrapped in a delegate so it runs only when the full overload decides to use it.
    /// </summary>
    public static Task<ResultRead> ReadWithFallbackAsync(this IAdsConnection connection, uint indexGroup, uint indexOffset, uint fallbackOffset, Memory<byte> buffer, Func<ResultRead, bool> shouldProcessFallback, CancellationToken cancel)
    {
        var fallback = () => connection.ReadAsync(indexGroup, fallbackOffset, buffer, cancel);
        return connection.ReadWithFallbackAsync(indexGroup, indexOffset, buffer, shouldProcessFallback, fallback, cancel);
    }

    /// <summary>
    /// Makes one read at indexOffset. The fallback runs only if that read failed and
    /// shouldProcessFallback accepts it. In that case the fallback's result replaces the first one,
    /// even if it fails too; otherwise the first result is returned as it is, failed or not.
    /// </summary>
    public static async Task<ResultRead> ReadWithFallbackAsync(this IAdsConnection connection,
        uint indexGroup,
        uint indexOffset,
        Memory<byte> buffer,
        Func<ResultRead, bool> shouldProcessFallback,
        Func<Task<ResultRead>> fallback,
        CancellationToken cancel)
    {
        ResultRead result = await connection.ReadAsync(
            indexGroup: indexGroup,
            indexOffset: indexOffset,
            buffer: buffer,
            cancel: cancel);

        if (result.Failed && shouldProcessFallback(result))
        {
            result = await fallback().ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// The fallback repeats the same write data against fallbackOffset and reads into the same
    /// readBuffer.
    /// </summary>
    public static Task<ResultReadWrite> ReadWriteWithFallbackAsync(this IAdsConnection connection, uint indexGroup, uint indexOffset, uint fallbackOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, Func<ResultRead, bool> shouldProcessFallback, CancellationToken cancel)
    {
        var fallback = () => connection.ReadWriteAsync(indexGroup, fallbackOffset, readBuffer, writeBuffer, cancel);
        return connection.ReadWriteWithFallbackAsync(indexGroup, indexOffset, readBuffer, writeBuffer, shouldProcessFallback, fallback, cancel);
    }

    /// <summary>
    /// Same decision as the read variant. The ResultReadWrite is handed to a predicate typed for
    /// ResultRead, so the predicate can only look at the members the two share.
    /// </summary>
    public static async Task<ResultReadWrite> ReadWriteWithFallbackAsync(
        this IAdsConnection connection,
        uint indexGroup,
        uint indexOffset,
        Memory<byte> readBuffer,
        ReadOnlyMemory<byte> writeBuffer,
        Func<ResultRead, bool> shouldProcessFallback,
        Func<Task<ResultReadWrite>> fallback,
        CancellationToken cancel)
    {
        ResultReadWrite result = await connection.ReadWriteAsync(
            indexGroup: indexGroup,
            indexOffset: indexOffset,
            readBuffer: readBuffer,
            writeBuffer: writeBuffer,
            cancel: cancel);

        if (result.Failed && shouldProcessFallback(result))
        {
            result = await fallback().ConfigureAwait(false);
        }

        return result;
    }


    /// <summary>
    /// By default, the fallback is tried only when the first read fails with
    /// DeviceServiceNotSupported or DeviceSymbolNotFound. Any other error is returned without a
    /// second read.
    /// </summary>
    public static Task<ResultRead> ReadWithFallbackAsync(this IAdsConnection connection, uint indexGroup, uint indexOffset, uint fallbackOffset, Memory<byte> buffer, CancellationToken cancel)
    {
        Func<ResultRead, bool> fallbackOnErr = r => r.ErrorCode is AdsErrorCode.DeviceServiceNotSupported or AdsErrorCode.DeviceSymbolNotFound;

        return connection.ReadWithFallbackAsync(indexGroup, indexOffset, fallbackOffset, buffer, fallbackOnErr, cancel);
    }

    /// <summary>
    /// The fallback lambda captures readBytes and passes it as its out argument, so the count
    /// written by the fallback read is the one wrapped in its result.
    /// </summary>
    public static ResultRead ReadWithFallback(this IAdsConnection connection, uint indexGroup, uint indexOffset, uint fallbackOffset, Memory<byte> buffer, Func<ResultRead, bool> shouldProcessFallback, out bool falledBack)
    {
        var readBytes = 0;
        falledBack = false;

        var fallback = () =>
        {
            var err = connection.TryRead(indexGroup, fallbackOffset, buffer, out readBytes);
            return new ResultRead(err, readBytes);
        };
        return connection.ReadWithFallback(indexGroup, indexOffset, buffer, shouldProcessFallback, fallback, out falledBack);
    }

    /// <summary>
    /// falledBack becomes true only when the fallback delegate was actually called. A failed first
    /// read that the predicate rejects returns its error with falledBack false.
    /// </summary>
    public static ResultRead ReadWithFallback(this IAdsConnection connection, uint indexGroup, uint indexOffset, Memory<byte> buffer, Func<ResultRead, bool> shouldProcessFallback, Func<ResultRead> fallback, out bool falledBack)
    {
        int readBytes = 0;
        ResultRead readResult = ResultRead.Empty;

        falledBack = false;

        // The byte count and error code from TryRead are packed into a ResultRead before the
        // predicate is called, because the predicate only takes a ResultRead.
        AdsErrorCode err = connection.TryRead(indexGroup, indexOffset, buffer, out readBytes);
        readResult = new ResultRead(err, readBytes);

        if (err.Failed() && shouldProcessFallback(readResult))
        {
            falledBack = true;
            return fallback();
        }
        else
        {
            return readResult;
        }
    }

    /// <summary>
    /// Blocking read-write counterpart: the fallback delegate sends the same write data to
    /// fallbackOffset and reads into the same readBuffer.
    /// </summary>
    public static ResultReadWrite ReadWriteWithFallback(this IAdsConnection connection, uint indexGroup, uint indexOffset, uint fallbackOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, Func<ResultRead, bool> shouldProcessFallback, out bool falledBack)
    {
        var readBytes = 0;
        falledBack = false;

        var fallback = () =>
        {
            var err = connection.TryReadWrite(indexGroup, fallbackOffset, readBuffer, writeBuffer, out readBytes);
            return new ResultReadWrite(err, readBytes, 0u);
        };
        return connection.ReadWriteWithFallback(indexGroup, indexOffset, readBuffer, writeBuffer, shouldProcessFallback, fallback, out falledBack);
    }

    /// <summary>
    /// Follows the same order as the blocking read variant: one read-write at indexOffset, then the
    /// fallback only on a failure the predicate accepts, with falledBack reporting whether it ran.
    /// </summary>
    public static ResultReadWrite ReadWriteWithFallback(this IAdsConnection connection, uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, Func<ResultRead, bool> shouldProcessFallback, Func<ResultReadWrite> fallback, out bool falledBack)
    {
        int readBytes = 0;
        ResultReadWrite readResult = ResultReadWrite.Empty;

        falledBack = false;

        AdsErrorCode err = connection.TryReadWrite(indexGroup, indexOffset, readBuffer, writeBuffer, out readBytes);
        readResult = new ResultReadWrite(err, readBytes, 0u);

        if (err.Failed() && shouldProcessFallback(readResult))
        {
            falledBack = true;
            return fallback();
        }
        else
        {
            return readResult;
        }
    }

    /// <summary>
    /// Parameter order differs from the other overloads: buffer comes before fallbackOffset, and
    /// the out flag is named fallback. It uses the same two error codes to decide on the fallback
    /// as the async default.
    /// </summary>
    public static ResultRead ReadWithFallback(this IAdsConnection connection, uint indexGroup, uint indexOffset, Memory<byte> buffer, uint fallbackOffset, out bool fallback)
    {
        Func<ResultRead, bool> fallbackOnErr = (r) => r.ErrorCode == AdsErrorCode.DeviceServiceNotSupported || r.ErrorCode == AdsErrorCode.DeviceSymbolNotFound;

        return connection.ReadWithFallback(indexGroup, indexOffset, fallbackOffset, buffer, fallbackOnErr, out fallback);
    }

    /// <summary>
    /// Runs the read up to retries + 1 times: with retries = 2, a failure that keeps passing
    /// shouldRepeat gives three reads. A negative retries runs no read and returns
    /// ResultRead.Empty.
    /// </summary>
    public static async Task<ResultRead> RepeatedReadAsync(
        this IAdsConnection connection,
        uint indexGroup,
        uint indexOffset,
        Memory<byte> buffer,
        int retries,
        TimeSpan waitTime,
        Func<ResultAds, bool> shouldRepeat,
        CancellationToken cancel)
    {
        var result = ResultRead.Empty;
        for (var i = 0; i < retries + 1; i++)
        {
            result = await connection.ReadAsync(
                indexGroup: indexGroup,
                indexOffset: indexOffset,
                buffer: buffer,
                cancel: cancel);
            // A success ends the loop at once, and so does a failure that shouldRepeat rejects.
            // Either way, the result of the last read is what the caller gets.
            if (result.Succeeded || !shouldRepeat(result))
            {
                break;
            }

            // A zero waitTime skips the delay, so retries follow each other directly.
            if (waitTime != TimeSpan.Zero)
            {
                await Task.Delay(waitTime).ConfigureAwait(false);
            }
        }

        return result;
    }

    /// <summary>
    /// Repeats the read-write with the same count rules as RepeatedReadAsync. Every attempt sends
    /// the same write data and overwrites readBuffer.
    /// </summary>
    public static async Task<ResultReadWrite> RepeatedReadWriteAsync(
        this IAdsConnection connection,
        uint indexGroup,
        uint indexOffset,
        Memory<byte> readBuffer,
        ReadOnlyMemory<byte> writeBuffer,
        int retries,
        TimeSpan waitTime,
        Func<ResultRead, bool> shouldRepeat,
        CancellationToken cancel)
    {
        var result = ResultReadWrite.Empty;
        for (var i = 0; i < retries + 1; i++)
        {
            result = await connection.ReadWriteAsync(
                indexGroup: indexGroup,
                indexOffset: indexOffset,
                readBuffer: readBuffer,
                writeBuffer: writeBuffer,
                cancel: cancel);
            if (result.Succeeded || !shouldRepeat(result))
            {
                break;
            }

            if (waitTime != TimeSpan.Zero)
            {
                await Task.Delay(waitTime).ConfigureAwait(false);
            }
        }

        return result;
    }

    /// <summary>
    /// Repeats only those failures whose error code reports CanRetry(). The lambda is static
    /// because it captures nothing.
    /// </summary>
    public static Task<ResultRead> RepeatedReadAsync(this IAdsConnection connection, uint indexGroup, uint indexOffset, Memory<byte> buffer, int retries, TimeSpan waitTime, CancellationToken cancel)
    {
        var canRetry = static (ResultAds r) => r.ErrorCode.CanRetry();
        return connection.RepeatedReadAsync(indexGroup, indexOffset, buffer, retries, waitTime, canRetry, cancel);
    }

    /// <summary>
    /// Blocking counterpart of RepeatedReadAsync: TryRead returns an error code instead of
    /// throwing, and the pause is a Thread.Sleep that blocks the calling thread.
    /// </summary>
    public static ResultRead RepeatedRead(this IAdsConnection connection, uint indexGroup, uint indexOffset, Memory<byte> buffer, int retries, TimeSpan waitTime, Func<ResultRead, bool> canRetry)
    {
        int readBytes = 0;
        ResultRead readResult = ResultRead.Empty;
        AdsErrorCode err = AdsErrorCode.None;

        for (int i = 0; i < retries + 1; i++)
        {
            err = connection.TryRead(indexGroup, indexOffset, buffer, out readBytes);
            readResult = new ResultRead(err, readBytes);

            // A success stops the loop before canRetry is consulted, so the predicate only ever
            // sees failed results.
            if (err.Succeeded())
            {
                break;
            }
            else if (!canRetry(readResult))
            {
                break;
            }
            else
            {
                if (waitTime != TimeSpan.Zero)
                {
                    System.Threading.Thread.Sleep(waitTime);
                }
            }
        }

        return readResult;
    }

    /// <summary>
    /// Blocking read-write repetition: same loop rules as RepeatedRead, with the write data resent
    /// on every attempt.
    /// </summary>
    public static ResultReadWrite RepeatedReadWrite(this IAdsConnection connection, uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, int retries, TimeSpan waitTime, Func<ResultRead, bool> canRetry)
    {
        int readBytes = 0;
        ResultReadWrite readResult = ResultReadWrite.Empty;
        AdsErrorCode err = AdsErrorCode.None;

        for (int i = 0; i < retries + 1; i++)
        {
            err = connection.TryReadWrite(indexGroup, indexOffset, readBuffer, writeBuffer, out readBytes);
            readResult = new ResultReadWrite(err, readBytes, 0u);

            if (err.Succeeded())
            {
                break;
            }
            else if (!canRetry(readResult))
            {
                break;
            }
            else
            {
                if (waitTime != TimeSpan.Zero)
                {
                    System.Threading.Thread.Sleep(waitTime);
                }
            }
        }

        return readResult;
    }

    /// <summary>
    /// Repeats only failures whose error code reports CanRetry(), with up to retries + 1 reads in
    /// total.
    /// </summary>
    public static ResultRead RepeatedRead(this IAdsConnection connection, uint indexGroup, uint indexOffset, Memory<byte> buffer, int retries, TimeSpan waitTime)
    {
        var canRetry = static (ResultRead readResult) => readResult.ErrorCode.CanRetry();

        return connection.RepeatedRead(indexGroup, indexOffset, buffer, retries, waitTime, canRetry);
    }
}
