#if NETFRAMEWORK
// The members of newer .NET that the parts call and .NET Framework 4.8 lacks (built into each part's net48 target).
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System
{
    internal static class NetFrameworkPolyfills
    {
        extension(Encoding)
        {
            public static Encoding Latin1 => Encoding.GetEncoding(28591);
        }

        extension(ArgumentNullException)
        {
            public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
            {
                if (argument is null)
                {
                    throw new ArgumentNullException(paramName);
                }
            }
        }

        extension(Environment)
        {
            public static int ProcessId => Process.GetCurrentProcess().Id;
            public static string ProcessPath => Process.GetCurrentProcess().MainModule!.FileName;
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);
            public static byte[] FromHexString(string hex)
            {
                var bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                }
                return bytes;
            }
        }

        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        }

        extension(OSPlatform)
        {
            public static OSPlatform FreeBSD => OSPlatform.Create("FREEBSD");
        }

        extension(BinaryPrimitives)
        {
            public static void WriteSingleLittleEndian(Span<byte> d, float v) => BinaryPrimitives.WriteInt32LittleEndian(d, BitConverter.ToInt32(BitConverter.GetBytes(v), 0));
            public static void WriteDoubleLittleEndian(Span<byte> d, double v) => BinaryPrimitives.WriteInt64LittleEndian(d, BitConverter.DoubleToInt64Bits(v));
            public static float ReadSingleLittleEndian(ReadOnlySpan<byte> s) => BitConverter.ToSingle(BitConverter.GetBytes(BinaryPrimitives.ReadInt32LittleEndian(s)), 0);
            public static double ReadDoubleLittleEndian(ReadOnlySpan<byte> s) => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(s));
        }

        public static bool TryWriteBytes(this IPAddress address, Span<byte> destination, out int written)
        {
            var bytes = address.GetAddressBytes();
            written = bytes.Length;
            return bytes.AsSpan().TryCopyTo(destination);
        }

        public static int GetBytes(this Encoding encoding, string s, Span<byte> destination)
        {
            var bytes = encoding.GetBytes(s);
            bytes.CopyTo(destination);
            return bytes.Length;
        }

        public static string GetString(this Encoding encoding, ReadOnlySpan<byte> bytes) => encoding.GetString(bytes.ToArray());

        public static int Read(this Stream stream, Span<byte> destination)
        {
            var buffer = new byte[destination.Length];
            var read = stream.Read(buffer, 0, buffer.Length);
            buffer.AsSpan(0, read).CopyTo(destination);
            return read;
        }

        public static async Task<int> ReadAsync(this Stream stream, Memory<byte> destination, CancellationToken cancel)
        {
            var buffer = new byte[destination.Length];
            var read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false);
            buffer.AsMemory(0, read).CopyTo(destination);
            return read;
        }

        public static Task WaitForExitAsync(this Process process, CancellationToken cancel) => Task.Run(() => process.WaitForExit(), cancel);
        public static void Write(this Stream stream, ReadOnlySpan<byte> source) => stream.Write(source.ToArray(), 0, source.Length);

        public static void Write(this BinaryWriter writer, ReadOnlySpan<byte> source) => writer.Write(source.ToArray());

        public static Task WriteAsync(this Stream stream, ReadOnlyMemory<byte> source, CancellationToken cancel) => stream.WriteAsync(source.ToArray(), 0, source.Length, cancel);

        public static void ReadExactly(this Stream stream, Span<byte> destination)
        {
            for (int read = 0, n; read < destination.Length; read += n)
            {
                n = stream.Read(destination.Slice(read));
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
            }
        }

        public static async Task ReadExactlyAsync(this Stream stream, Memory<byte> destination, CancellationToken cancel)
        {
            for (int read = 0, n; read < destination.Length; read += n)
            {
                n = await stream.ReadAsync(destination.Slice(read), cancel).ConfigureAwait(false);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
            }
        }

        public static async Task<T> WaitAsync<T>(this Task<T> task, CancellationToken cancel)
        {
            var cancelled = new TaskCompletionSource<T>();
            using (cancel.Register(() => cancelled.TrySetCanceled(cancel)))
            {
                return await (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false)).ConfigureAwait(false);
            }
        }

        public static Task ConnectAsync(this System.Net.Sockets.Socket socket, EndPoint endPoint, CancellationToken cancel)
            => Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, endPoint, null);
    }
}

namespace System.Net.Sockets
{
    /// <summary>.NET Framework has no unix domain socket end point: the router is reached over TCP there.</summary>
    internal sealed class UnixDomainSocketEndPoint : EndPoint
    {
        public UnixDomainSocketEndPoint(string path) => throw new PlatformNotSupportedException("No unix domain sockets on .NET Framework: " + path);
    }
}
#endif
