/*
 * Wraps an ADS client that is connected to the node's address and port, and passes raw writes
 * through it as true/false results. File transfer to and from the node's target system uses a
 * second, short-lived ADS client on the system service port, which takes the main client's
 * timeout. A transfer opens the remote file to get a 4-byte handle, moves the data in chunks of up
 * to 16384 bytes, and closes the handle in a finally block. CopyFileAsync runs the blocking copy
 * on the thread pool.
 */
using System.Text;
using TwinCAT.Ads;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// A raw ADS write.
/// </summary>
public class WriteRequest
{
    public uint IndexGroup { get; set; }

    public uint IndexOffset { get; set; }

    public byte[] WriteData { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// The ADS connection of a client to its node, and the file access of the node's target system
/// (ADS system service, port 10000).
/// </summary>
public sealed class ClientConnection : IDisposable
{
    private const int SYSTEM_SERVICE_PORT = 10000;
    private const uint SYSTEMSERVICE_FOPEN = 120;
    private const uint SYSTEMSERVICE_FCLOSE = 121;
    private const uint SYSTEMSERVICE_FREAD = 122;
    private const uint SYSTEMSERVICE_FWRITE = 123;
    private const uint FOPEN_READ_BINARY = 0x01 | 0x10;
    private const uint FOPEN_WRITE_BINARY = 0x02 | 0x10;
    private const int FILE_CHUNK = 16384;

    /// <summary>
    /// The constructor connects at once, so a failed connect throws here and no instance is
    /// returned.
    /// </summary>
    internal ClientConnection(AmsNetId netId, int port, int timeout)
    {
        Address = new AmsAddress(netId, port);
        Client = new AdsClient { Timeout = timeout };
        Client.Connect(netId, port);
    }

    public AmsAddress Address { get; }

    internal AdsClient Client { get; }

    public bool IsConnected => Client.IsConnected;

    public int Timeout
    {
        get => Client.Timeout;
        set => Client.Timeout = value;
    }

    /// <summary>
    /// Writes the request; false if the node answers with an error.
    /// </summary>
    public bool Write(WriteRequest request)
        => Client.TryWrite(request.IndexGroup, request.IndexOffset, request.WriteData) == AdsErrorCode.NoError;

    public async Task<bool> WriteAsync(WriteRequest request, CancellationToken cancel = default)
        => (await Client.WriteAsync(request.IndexGroup, request.IndexOffset, request.WriteData, cancel)).Succeeded;

    /// <summary>
    /// Copies a file of the node's system to a local file.
    /// </summary>
    public void CopyFile(string remotePath, string localPath)
    {
        using var system = OpenSystemService();
        // Open runs before the try, so if opening throws, no close is sent for a handle that was
        // never obtained.
        uint handle = Open(system, remotePath, FOPEN_READ_BINARY);
        try
        {
            using var target = File.Create(localPath);
            byte[] buffer = new byte[FILE_CHUNK];
            int read;
            // The loop ends when the node returns 0 bytes. Each chunk is written to the local file
            // exactly as it was received.
            while ((read = system.Read(SYSTEMSERVICE_FREAD, handle, buffer)) > 0)
            {
                target.Write(buffer, 0, read);
            }
        }
        finally
        {
            // TryWrite returns an error code instead of throwing, so a failed close does not
            // replace an exception thrown by the copy loop.
            system.TryWrite(SYSTEMSERVICE_FCLOSE, handle, ReadOnlyMemory<byte>.Empty);
        }
    }

    /// <summary>
    /// Copies a local file to the node's system.
    /// </summary>
    public void WriteFile(string remotePath, string localPath)
    {
        using var system = OpenSystemService();
        uint handle = Open(system, remotePath, FOPEN_WRITE_BINARY);
        try
        {
            // The whole local file is read into memory and then sent in chunks. For example, 40000
            // bytes go out as 16384, 16384 and 7232. An empty file sends no write, only the open
            // and the close.
            byte[] data = File.ReadAllBytes(localPath);
            for (int offset = 0; offset < data.Length; offset += FILE_CHUNK)
            {
                system.Write(SYSTEMSERVICE_FWRITE, handle, data.AsMemory(offset, Math.Min(FILE_CHUNK, data.Length - offset)));
            }
        }
        finally
        {
            system.TryWrite(SYSTEMSERVICE_FCLOSE, handle, ReadOnlyMemory<byte>.Empty);
        }
    }

    /// <summary>
    /// The token only keeps the task from starting; once the copy is running, it is not stopped.
    /// </summary>
    public Task CopyFileAsync(string remotePath, string localPath, CancellationToken cancel)
        => Task.Run(() => CopyFile(remotePath, localPath), cancel);

    private AdsClient OpenSystemService()
    {
        var system = new AdsClient { Timeout = Client.Timeout };
        system.Connect(Address.NetId, SYSTEM_SERVICE_PORT);
        return system;
    }

    private static uint Open(AdsClient system, string path, uint mode)
    {
        byte[] handle = new byte[4];
        // The path is sent as UTF-8 with a trailing zero byte, and the mode goes in the index
        // offset. The 4 bytes of the reply become the handle.
        system.ReadWrite(SYSTEMSERVICE_FOPEN, mode, handle, Encoding.UTF8.GetBytes(path + "\0"));
        return BitConverter.ToUInt32(handle, 0);
    }

    public void Dispose() => Client.Dispose();
}
