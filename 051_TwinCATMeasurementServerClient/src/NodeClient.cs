/*
 * Connects to one measurement-server node over ADS and carries every request and notification to
 * and from it. Connect opens a ClientConnection, registers with a connect payload, and keeps the
 * returned client id and protocol version, which all later serialization then uses. Reads and
 * writes go through Request or RequestAsync, which retry with a bigger buffer when the node
 * reports an invalid size. Notifications land in one AdsNotification handler that looks up a
 * per-handle callback in a locked table. A static factor, shared by all instances, multiplies each
 * instance's timeout, and every request needs a prior successful Connect.
 */
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client.Properties;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Client of one node of the measurement server (server, session, runtime, pipeline, data pool) over ADS:
/// registers at the node on connect, reads and writes payloads in the chosen <see cref="SerializationFormat"/>,
/// and receives the node's notifications.
/// </summary>
public class NodeClient : BaseClient
{
    /// <summary>Version of the payload protocol this client speaks.</summary>
    public static readonly AdsVersion PROTOCOL_VERSION = new(1, 0, 0);

    /// <summary>
    /// Cap on buffer growth (16,777,216 bytes). Starting at 1024, the retries go 4096, 16384 and so
    /// on up to 16 MiB; an invalid-size answer at that size is thrown rather than retried.
    /// </summary>
    private const int MAX_PAYLOAD_SIZE = 16 * 1024 * 1024;
    /// <summary>
    /// Guards the static factor, which all instances share.
    /// </summary>
    private static readonly object TIMEOUT_LOCK = new();
    /// <summary>
    /// Zero counts as 1 in EffectiveTimeout.
    /// </summary>
    private static int _TimeoutFactor;

    /// <summary>
    /// Maps notification handle to a wrapper that deserializes the payload. Handlers read it while
    /// other calls add and remove entries, so every access locks the dictionary.
    /// </summary>
    private readonly Dictionary<uint, Action<uint, ReadOnlyMemory<byte>, long>> _Notifications = new();
    /// <summary>
    /// Zero means no log notification is registered.
    /// </summary>
    private uint _LogHandle;
    /// <summary>
    /// Base timeout in ms, before the shared factor is applied.
    /// </summary>
    private int _CommunicationTimeout = 5000;

    /// <summary>Payload format of the requests and answers.</summary>
    public SerializerType SerializationFormat { get; set; } = SerializerType.Bin;

    /// <summary>Unregister from the node when disconnecting.</summary>
    public bool AutoDisconnect { get; set; } = true;

    /// <summary>Timeout of a request in ms, multiplied by the number of engines sharing the server.</summary>
    public int CommunicationTimeout
    {
        get => _CommunicationTimeout;
        set
        {
            _CommunicationTimeout = value;
            // Pushes the scaled value to a live connection; otherwise Connect applies it. A later
            // change of the static factor reaches an existing connection only through this setter
            // or a reconnect.
            if (Connection is not null) Connection.Timeout = EffectiveTimeout;
        }
    }

    /// <summary>Id the node gave this client.</summary>
    public uint ClientId { get; private set; }

    /// <summary>Protocol version of the node.</summary>
    public AdsVersion? ProtocolVersion { get; private set; }

    protected ClientConnection? Connection { get; private set; }

    /// <summary>
    /// Needs both the transport and the state; it stays false while the state is Starting.
    /// </summary>
    public bool IsConnected => Connection?.IsConnected == true && State == ClientState.Connected;

    /// <summary>
    /// Example: 5000 ms with factor 0 or 1 gives 5000 ms; with factor 3 it gives 15000 ms.
    /// </summary>
    private int EffectiveTimeout => _CommunicationTimeout * Math.Max(1, Volatile.Read(ref _TimeoutFactor));

    /// <summary>Called once per engine that shares the server clients; lengthens the timeouts of all clients.</summary>
    public static void IncreaseTimeoutFactor()
    {
        // The increment on a shared static is not atomic, so it takes the lock; readers use
        // Volatile.Read instead.
        lock (TIMEOUT_LOCK) _TimeoutFactor++;
    }

    public static void DecreaseTimeoutFactor()
    {
        // Clamped at 0, so an unmatched decrease leaves the factor at 0 and never negative.
        lock (TIMEOUT_LOCK) _TimeoutFactor = Math.Max(0, _TimeoutFactor - 1);
    }

    #region Connect

    /// <summary>
    /// Connects to the node and registers this client there. Throws <see cref="AdsErrorException"/> if the node does not answer.
    /// </summary>
    public bool Connect(AmsNetId netId, int port)
    {
        ThrowIfDisposed();
        // A reconnect first unregisters from the old node and closes its connection.
        if (IsConnected) Disconnect();
        SetState(ClientState.Starting);
        try
        {
            Connection = new ClientConnection(netId, port, EffectiveTimeout);
            // The connect payload tells the node the format, protocol version and runtime class
            // name. It is serialized with the ProtocolVersion held now, which is null on a first
            // connect.
            var response = ReadWritePayload<ConnectResponse>(IndexOffsets.ClientConnect, IndexGroups.Client, new ConnectIndication
            {
                Format = (uint)SerializationFormat,
                Version = PROTOCOL_VERSION,
                Name = GetType().Name,
            }, 1024);
            // The id and version must be set before any later payload is serialized, since
            // Serialize and Deserialize pass ProtocolVersion.
            ClientId = response.Id;
            ProtocolVersion = response.Version;
            // The handler is attached only after registration succeeds; CloseConnection detaches
            // it on every path.
            Connection.Client.AdsNotification += Client_AdsNotification;
            SetState(ClientState.Connected);
        }
        catch (AdsErrorException ex)
        {
            CloseConnection();
            // A sync timeout leaves the state Timeout and any other ADS error leaves it
            // Disconnected; the original exception is rethrown.
            SetState(ex.ErrorCode == AdsErrorCode.ClientSyncTimeOut ? ClientState.Timeout : ClientState.Disconnected);
            throw;
        }
        catch (Exception ex)
        {
            CloseConnection();
            SetState(ClientState.Disconnected);
            // Other failures are wrapped in an AdsException naming netId:port, with the cause as
            // inner exception.
            throw new AdsException(string.Format(Resources.BaseClient_Connect_Failed_to_connect_to_target___0_, $"{netId}:{port}"), ex);
        }
        // Runs outside the try, so a failure here skips the cleanup above and the state stays
        // Connected.
        OnConnected();
        return true;
    }

    /// <summary>
    /// Called after the connection is set up.
    /// </summary>
    protected virtual void OnConnected()
    {
        // Log entries are forwarded through RaiseLog with their severity.
        if (Logging)
            _LogHandle = AddDeviceNotificationOnChange<LogNotification>(IndexOffsets.NodeLog, IndexGroups.Watch,
                (_, log, _) => RaiseLog(log.Message, (SeverityType)log.Severity));
    }

    /// <summary>
    /// Called before the connection is closed: unregisters from the node.
    /// </summary>
    protected virtual void OnDisconnect()
    {
        // The log notification is removed first, while the connection is still open.
        DeleteDeviceNotification(ref _LogHandle);
        // Unregistering sends the ClientId as 4 bytes, and a failed write is ignored.
        if (AutoDisconnect && Connection?.IsConnected == true)
            Connection.Client.TryWrite((uint)IndexGroups.Client, (uint)IndexOffsets.ClientDisconnect, BitConverter.GetBytes(ClientId));
    }

    public void Disconnect()
    {
        // Without a connection, Disconnect does nothing, so repeated calls are harmless.
        if (Connection is null) return;
        try
        {
            OnDisconnect();
        }
        finally
        {
            // Runs even if OnDisconnect throws, so the connection is always released; a disposed
            // client gets no state change.
            CloseConnection();
            if (!IsDisposed) SetState(ClientState.Disconnected);
        }
    }

    private void CloseConnection()
    {
        if (Connection is null) return;
        // Detached before disposal so no callback runs on a closing connection; the cleared table
        // drops every registered handle.
        Connection.Client.AdsNotification -= Client_AdsNotification;
        lock (_Notifications) _Notifications.Clear();
        Connection.Dispose();
        Connection = null;
    }

    /// <summary>
    /// Lets the node remove the elements this client created when the client goes away.
    /// </summary>
    public void ActivateAutoRemove() => Write(IndexOffsets.ClientAutoRemove, IndexGroups.Client, BitConverter.GetBytes(ClientId));

    #endregion

    #region Connected clients

    /// <summary>
    /// Starts with a 4096-byte buffer, which Request grows for longer client lists.
    /// </summary>
    public virtual List<ClientInfo> RefreshConnectedClients()
        => ReadPayload<ClientAllResponse>(IndexOffsets.ClientAll, IndexGroups.Client, 4096).ClientInfos;

    public virtual async Task<List<ClientInfo>> RefreshConnectedClientsAsync()
        => (await ReadPayloadAsync<ClientAllResponse>(IndexOffsets.ClientAll, IndexGroups.Client, 4096)).ClientInfos;

    #endregion

    #region Read and write

    /// <summary>
    /// Every request fails here with AdsException when there is no connection.
    /// </summary>
    private AdsClient Ads => Connection?.Client ?? throw new AdsException(Resources.BaseClient_Client_is_not_connected);

    /// <summary>
    /// Built from the current format on each call. The node learned the format at Connect, so
    /// changing SerializationFormat later changes only this side's encoding.
    /// </summary>
    private IPayloadSerializer Serializer
        => SerializerFactory.Create(SerializationFormat) ?? throw new NotSupportedException($"Serialization format {SerializationFormat} is not supported.");

    protected byte[] Serialize(IPayloadContent payload) => Serializer.SerializeBinary(payload, ProtocolVersion);

    protected T Deserialize<T>(ReadOnlyMemory<byte> data) where T : IPayloadContent => Serializer.Deserialize<T>(data, ProtocolVersion);

    /// <summary>
    /// Throws the error of an ADS result, with the server's text for the code where it published one.
    /// </summary>
    private static void ThrowOnError(ResultAds result)
    {
        // Falls back to the error code's name when GetMessage has no text.
        if (!result.Succeeded)
            throw new AdsErrorException(GetMessage((uint)result.ErrorCode) ?? result.ErrorCode.ToString(), result.ErrorCode);
    }

    /// <summary>
    /// Runs a request with a read buffer of the given size; a node that answers 'invalid size' gets a bigger buffer.
    /// </summary>
    private byte[] Request(uint group, uint offset, int size, ReadOnlyMemory<byte>? write)
    {
        // The floor is 4 bytes and each retry quadruples: a size of 0 tries 4, 16, 64 and so on.
        for (int bufferSize = Math.Max(size, 4); ; bufferSize *= 4)
        {
            byte[] buffer = new byte[bufferSize];
            int read = 0;
            // Without a write buffer the request is a plain read; with one it is a read-write.
            AdsErrorCode error = write is null
                ? Ads.TryRead(group, offset, buffer, out read)
                : Ads.TryReadWrite(group, offset, buffer, write.Value, out read);
            // Only an invalid-size answer below the cap is retried; any other error is thrown at
            // once.
            if (error == AdsErrorCode.DeviceInvalidSize && bufferSize < MAX_PAYLOAD_SIZE)
                continue;
            if (error != AdsErrorCode.NoError)
                throw new AdsErrorException(GetMessage((uint)error) ?? error.ToString(), error);
            // Copies only the bytes read, so callers never see the unused tail of the buffer.
            return buffer.AsSpan(0, read).ToArray();
        }
    }

    private async Task<byte[]> RequestAsync(uint group, uint offset, int size, ReadOnlyMemory<byte>? write)
    {
        for (int bufferSize = Math.Max(size, 4); ; bufferSize *= 4)
        {
            byte[] buffer = new byte[bufferSize];
            ResultRead result = write is null
                ? await Ads.ReadAsync(group, offset, buffer, CancellationToken.None)
                : await Ads.ReadWriteAsync(group, offset, buffer, write.Value, CancellationToken.None);
            // Same growth rule as Request, with errors raised through ThrowOnError.
            if (result.ErrorCode == AdsErrorCode.DeviceInvalidSize && bufferSize < MAX_PAYLOAD_SIZE)
                continue;
            ThrowOnError(result);
            return buffer.AsSpan(0, result.ReadBytes).ToArray();
        }
    }

    /// <summary>
    /// A null from the deserializer fails the pattern and becomes an AdsException naming offset and
    /// group.
    /// </summary>
    public T ReadPayload<T>(IndexOffsets offset, IndexGroups group, int size) where T : IPayloadContent
        => Deserialize<T>(Request((uint)group, (uint)offset, size, null)) is T payload ? payload
           : throw new AdsException(string.Format(Resources.BaseClient_ReadPayload_Unable_to_read_response_of_read_action_to_IndexOffset__0__and_IndexGroup__1__, offset, group));

    public async Task<T> ReadPayloadAsync<T>(IndexOffsets offset, IndexGroups group, int size) where T : IPayloadContent
        => Deserialize<T>(await RequestAsync((uint)group, (uint)offset, size, null)) is T payload ? payload
           : throw new AdsException(string.Format(Resources.BaseClient_ReadPayload_Unable_to_read_response_of_read_action_to_IndexOffset__0__and_IndexGroup__1__, offset, group));

    public T ReadWritePayload<T>(IndexOffsets offset, IndexGroups group, IPayloadContent indication, int size) where T : IPayloadContent
        => Deserialize<T>(Request((uint)group, (uint)offset, size, Serialize(indication))) is T payload ? payload
           : throw new AdsException(string.Format(Resources.BaseClient_ReadWritePayload_Unable_to_read_response_of_read_write_action_to_IndexOffset__0__and_IndexGroup__1__, offset, group));

    public async Task<T> ReadWritePayloadAsync<T>(IndexOffsets offset, IndexGroups group, IPayloadContent indication, int size) where T : IPayloadContent
        => Deserialize<T>(await RequestAsync((uint)group, (uint)offset, size, Serialize(indication))) is T payload ? payload
           : throw new AdsException(string.Format(Resources.BaseClient_ReadWritePayload_Unable_to_read_response_of_read_write_action_to_IndexOffset__0__and_IndexGroup__1__, offset, group));

    /// <summary>
    /// Writes raw bytes and reads the raw answer.
    /// </summary>
    public byte[] ReadWriteBytes(IndexOffsets offset, IndexGroups group, byte[] data, int size)
        => Request((uint)group, (uint)offset, size, data);

    public byte[] ReadBytes(IndexOffsets offset, IndexGroups group, int size) => Request((uint)group, (uint)offset, size, null);

    public Task<byte[]> ReadBytesAsync(IndexOffsets offset, IndexGroups group, int size) => RequestAsync((uint)group, (uint)offset, size, null);

    /// <summary>
    /// Reads the first 4 bytes in machine byte order; an answer shorter than 4 bytes makes
    /// BitConverter throw.
    /// </summary>
    public uint ReadUint(IndexOffsets offset, IndexGroups group) => BitConverter.ToUInt32(ReadBytes(offset, group, 4), 0);

    public async Task<uint> ReadUintAsync(IndexOffsets offset, IndexGroups group) => BitConverter.ToUInt32(await ReadBytesAsync(offset, group, 4), 0);

    public void Write(IndexOffsets offset, IndexGroups group, byte[] data)
    {
        // The synchronous write raises the same error text as ThrowOnError.
        var error = Ads.TryWrite((uint)group, (uint)offset, data);
        if (error != AdsErrorCode.NoError)
            throw new AdsErrorException(GetMessage((uint)error) ?? error.ToString(), error);
    }

    public async Task WriteAsync(IndexOffsets offset, IndexGroups group, byte[] data)
        => ThrowOnError(await Ads.WriteAsync((uint)group, (uint)offset, data, CancellationToken.None));

    public void Write(IndexOffsets offset, IndexGroups group, IPayloadContent payload) => Write(offset, group, Serialize(payload));

    public Task WriteAsync(IndexOffsets offset, IndexGroups group, IPayloadContent payload) => WriteAsync(offset, group, Serialize(payload));

    /// <summary>
    /// The int is sent as its 4 bytes in machine byte order.
    /// </summary>
    public void Write(IndexOffsets offset, IndexGroups group, int value) => Write(offset, group, BitConverter.GetBytes(value));

    public Task WriteAsync(IndexOffsets offset, IndexGroups group, int value) => WriteAsync(offset, group, BitConverter.GetBytes(value));

    #endregion

    #region Notifications

    /// <summary>
    /// Registers a notification on a payload of the node; the callback gets the handle, the payload and the time stamp (100 ns ticks).
    /// </summary>
    protected uint AddDeviceNotificationOnChange<T>(IndexOffsets offset, IndexGroups group, Action<uint, T, long> callback, int size = 1024)
        where T : IPayloadContent
    {
        // On-change transmission with zero cycle time and delay; size is the notification buffer
        // in bytes.
        uint handle = Ads.AddDeviceNotification((uint)group, (uint)offset, size, new NotificationSettings(AdsTransMode.OnChange, 0, 0), null);
        lock (_Notifications)
        {
            // Deserialization happens at dispatch, on the notifying thread.
            _Notifications[handle] = (h, data, time) => callback(h, Deserialize<T>(data), time);
        }
        return handle;
    }

    /// <summary>
    /// Deletes a notification and clears its handle.
    /// </summary>
    protected void DeleteDeviceNotification(ref uint handle)
    {
        // Zero marks an empty handle, so a second delete is a no-op.
        if (handle == 0) return;
        lock (_Notifications) _Notifications.Remove(handle);
        // The local entry is always removed, but the node is asked only while connected; the
        // handle is cleared in either case.
        if (Connection?.IsConnected == true)
            Connection.Client.DeleteDeviceNotification(handle);
        handle = 0;
    }

    private void Client_AdsNotification(object? sender, AdsNotificationEventArgs e)
    {
        Action<uint, ReadOnlyMemory<byte>, long>? callback;
        lock (_Notifications)
        {
            // Handles not in the table, such as ones already deleted, are ignored.
            _Notifications.TryGetValue(e.Handle, out callback);
        }
        try
        {
            // The callback runs outside the lock, so it does not hold up other threads that add or
            // delete notifications. Its exceptions are traced and never reach the ADS event.
            callback?.Invoke(e.Handle, e.Data, e.TimeStamp.UtcTicks);
        }
        catch (Exception ex)
        {
            Trace(ex);
        }
    }

    #endregion

    #region Log

    /// <summary>
    /// Copies the log of a node (name.log in its work folder) to a local file.
    /// </summary>
    protected void CopyLog(string destination, string workDir, string name)
    {
        try
        {
            (Connection ?? throw new AdsException(Resources.BaseClient_Client_is_not_connected)).CopyFile(Path.Combine(workDir, name + ".log"), destination);
        }
        catch (Exception ex)
        {
            // Rethrows only when Trace reports the exception as not handled.
            if (!Trace(ex)) throw;
        }
    }

    protected async Task CopyLogAsync(string destination, string workDir, string name, CancellationToken token)
    {
        try
        {
            await (Connection ?? throw new AdsException(Resources.BaseClient_Client_is_not_connected)).CopyFileAsync(Path.Combine(workDir, name + ".log"), destination, token);
        }
        catch (Exception ex)
        {
            // Same handling as CopyLog.
            if (!Trace(ex)) throw;
        }
    }

    #endregion

    protected override void Dispose(bool disposing)
    {
        // Repeated Dispose calls return here.
        if (IsDisposed) return;
        if (disposing)
        {
            try
            {
                Disconnect();
            }
            catch (AdsException ex)
            {
                // An ADS failure while disconnecting is traced so disposal still reaches the base
                // class.
                Trace(ex);
            }
        }
        base.Dispose(disposing);
    }
}
