// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Reads that return the data read in their result, and requests with a timeout of their own (the connection's
    /// timeout is set for the request and restored after it).
    /// </summary>
    public static class AdsConnectionExtensions
    {
        public static async Task<ResultReadBytes> ReadAsync(this IAdsConnection connection, uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
        {
            var buffer = new byte[readLength];
            var result = await connection.ReadAsync(indexGroup, indexOffset, buffer, cancel).ConfigureAwait(false);
            return result.Succeeded
                ? new ResultReadBytes(result.ErrorCode, buffer.AsMemory(0, result.ReadBytes), result.InvokeId)
                : ResultReadBytes.CreateError(result.ErrorCode, result.InvokeId);
        }

        /// <summary>Reads a value of the type (strings and arrays of the length in <paramref name="args"/>) with the connection's value encoding.</summary>
        public static async Task<ResultAnyValue> ReadAnyAsync(this IAdsConnection connection, uint indexGroup, uint indexOffset, Type type, int[]? args, CancellationToken cancel)
        {
            var marshaler = new TwinCAT.TypeSystem.AnyTypeMarshaler();
            var result = await connection.ReadAsync(indexGroup, indexOffset, marshaler.MarshalSize(type, args, connection.DefaultValueEncoding), cancel).ConfigureAwait(false);
            object? value = null;
            if (result.Succeeded)
            {
                marshaler.Unmarshal(type, args, result.Data.Span, connection.DefaultValueEncoding, out value);
            }
            return new ResultAnyValue(result.ErrorCode, value!, result.InvokeId);
        }

        public static Task<ResultAnyValue> ReadAnyAsync(this IAdsConnection connection, uint indexGroup, uint indexOffset, Type type, CancellationToken cancel)
            => connection.ReadAnyAsync(indexGroup, indexOffset, type, null, cancel);

        public static ResultReadBytes ReadAsResult(this IAdsConnection connection, uint indexGroup, uint indexOffset, int readLength)
            => connection.ReadAsync(indexGroup, indexOffset, readLength, CancellationToken.None).GetAwaiter().GetResult();

        public static ResultReadBytes ReadAsResult(this IAdsConnection connection, uint indexGroup, uint indexOffset, int readLength, int timeout)
        {
            using var setter = new AdsTimeoutSetter(connection, timeout);
            return connection.ReadAsResult(indexGroup, indexOffset, readLength);
        }

        public static async Task<ResultReadWriteBytes> ReadWriteAsync(this IAdsConnection connection, uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            var buffer = new byte[readLength];
            var result = await connection.ReadWriteAsync(indexGroup, indexOffset, buffer, writeData, cancel).ConfigureAwait(false);
            return result.Succeeded
                ? new ResultReadWriteBytes(result.ErrorCode, buffer.AsMemory(0, result.ReadBytes), result.InvokeId)
                : ResultReadWriteBytes.CreateError(result.ErrorCode, result.InvokeId);
        }

        public static ResultReadWriteBytes ReadWriteAsResult(this IAdsConnection connection, uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData)
            => connection.ReadWriteAsync(indexGroup, indexOffset, readLength, writeData, CancellationToken.None).GetAwaiter().GetResult();

        public static ResultReadWriteBytes ReadWriteAsResult(this IAdsConnection connection, uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData, int timeout)
        {
            using var setter = new AdsTimeoutSetter(connection, timeout);
            return connection.ReadWriteAsResult(indexGroup, indexOffset, readLength, writeData);
        }

        public static ResultWrite WriteAsResult(this IAdsConnection connection, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData)
            => connection.WriteAsync(indexGroup, indexOffset, writeData, CancellationToken.None).GetAwaiter().GetResult();

        public static AdsErrorCode TryRead(this IAdsConnection connection, uint indexGroup, uint indexOffset, Memory<byte> readBuffer, int timeout, out int readBytes)
        {
            using var setter = new AdsTimeoutSetter(connection, timeout);
            return connection.TryRead(indexGroup, indexOffset, readBuffer, out readBytes);
        }

        public static AdsErrorCode TryReadWrite(this IAdsConnection connection, uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, int timeout, out int readBytes)
        {
            using var setter = new AdsTimeoutSetter(connection, timeout);
            return connection.TryReadWrite(indexGroup, indexOffset, readBuffer, writeBuffer, out readBytes);
        }

        public static AdsErrorCode TryWrite(this IAdsConnection connection, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer, int timeout)
        {
            using var setter = new AdsTimeoutSetter(connection, timeout);
            return connection.TryWrite(indexGroup, indexOffset, writeBuffer);
        }

        public static void Write(this IAdsConnection connection, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer, int timeout)
        {
            using var setter = new AdsTimeoutSetter(connection, timeout);
            connection.Write(indexGroup, indexOffset, writeBuffer);
        }

        public static AdsErrorCode TryReadState(this IAdsConnection connection, int timeout, out StateInfo stateInfo)
        {
            using var setter = new AdsTimeoutSetter(connection, timeout);
            return connection.TryReadState(out stateInfo);
        }
    }
}
