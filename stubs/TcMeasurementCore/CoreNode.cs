// Stand-in for the maker's native measurement core (TcMeasurementCore, not served): one node of the core (server,
// session, runtime, pipeline or data pool) on its own AMS port. It keeps the clients that registered
// (IndexGroups.Client), answers their payload requests in the format each client chose, and sends the watch
// notifications (IndexGroups.Watch) to the clients that registered for them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using TwinCAT.Measurement.Server.Client;
using AdsVersion = TwinCAT.Measurement.Server.Client.AdsVersion;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TcMeasurementCore
{
    /// <summary>A client registered at a node (ConnectIndication).</summary>
    internal sealed class CoreClient
    {
        public uint Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public AmsAddress Address { get; init; } = new AmsAddress(AmsNetId.LocalHost, 0);
        public SerializerType Format { get; init; }
        public AdsVersion Version { get; init; } = new AdsVersion();
        public bool AutoRemove { get; set; }
    }

    /// <summary>One ADS request to a node.</summary>
    internal sealed class CoreRequest
    {
        public CoreRequest(AmsAddress sender, uint group, uint offset, int readLength, ReadOnlyMemory<byte> data, CoreClient? client)
        {
            Sender = sender;
            Group = group;
            Offset = offset;
            ReadLength = readLength;
            Data = data;
            Client = client;
        }

        public AmsAddress Sender { get; }
        public uint Group { get; }
        public uint Offset { get; }
        public int ReadLength { get; }
        public ReadOnlyMemory<byte> Data { get; }
        public CoreClient? Client { get; }
        public bool IsRead => ReadLength > 0;

        public IndexGroups IndexGroup => (IndexGroups)Group;
        public IndexOffsets IndexOffset => (IndexOffsets)Offset;

        public SerializerType Format => Client?.Format ?? CoreNode.DetectFormat(Data.Span);

        public T Payload<T>() where T : IPayloadContent
            => SerializerFactory.Create(Format)!.Deserialize<T>(Data, Client?.Version);

        public object Payload(Type type) => SerializerFactory.Create(Format)!.Deserialize(type, Data, Client?.Version);

        public uint UInt32 => Data.Length >= 4 ? BitConverter.ToUInt32(Data.Span[..4]) : 0;
    }

    /// <summary>The answer of a node: an error, nothing, raw bytes or a payload.</summary>
    internal readonly struct CoreAnswer
    {
        private CoreAnswer(AdsErrorCode error, byte[]? bytes, IPayloadContent? payload)
        {
            Error = error;
            Bytes = bytes;
            Payload = payload;
        }

        public AdsErrorCode Error { get; }
        public byte[]? Bytes { get; }
        public IPayloadContent? Payload { get; }

        public static CoreAnswer Ok => new(AdsErrorCode.NoError, null, null);
        public static CoreAnswer NotSupported => new(AdsErrorCode.DeviceServiceNotSupported, null, null);
        public static CoreAnswer Failed(AdsErrorCode error) => new(error, null, null);
        public static CoreAnswer Of(IPayloadContent payload) => new(AdsErrorCode.NoError, null, payload);
        public static CoreAnswer Of(byte[] bytes) => new(AdsErrorCode.NoError, bytes, null);
        public static CoreAnswer Of(uint value) => Of(BitConverter.GetBytes(value));
    }

    /// <summary>
    /// A node of the core on its own AMS port (0: the router gives one).
    /// </summary>
    internal abstract class CoreNode : AdsServer
    {
        private readonly object _sync = new();
        private readonly Dictionary<string, CoreClient> _clients = new();
        private readonly Dictionary<uint, (CoreClient? Client, AmsAddress Receiver, uint Group, uint Offset)> _watches = new();
        private uint _nextClientId;
        private uint _nextHandle;

        protected CoreNode(MeasurementCore core, ushort port, string name, uint id)
            : base(port, name)
        {
            Core = core;
            Id = id;
            Name = name;
        }

        public MeasurementCore Core { get; }

        public uint Id { get; }

        public string Name { get; }

        /// <summary>NetId and port of the node (after <see cref="AdsServer.ConnectServer"/>).</summary>
        public AdsAmsAddr Addr => new AdsAmsAddr { NetId = ServerAddress?.NetId ?? AmsNetId.LocalHost, Port = ServerPort };

        public ushort NumClients
        {
            get { lock (_sync) return (ushort)_clients.Count; }
        }

        internal IReadOnlyList<CoreClient> Clients
        {
            get { lock (_sync) return _clients.Values.ToList(); }
        }

        /// <summary>Binary unless the data is JSON text ('{') or XML text ('&lt;').</summary>
        internal static SerializerType DetectFormat(ReadOnlySpan<byte> data)
        {
            foreach (var b in data)
            {
                if (b == ' ' || b == '\t' || b == '\r' || b == '\n' || b == 0xEF || b == 0xBB || b == 0xBF) continue;
                return b == '{' ? SerializerType.Json : b == '<' ? SerializerType.Xml : SerializerType.Bin;
            }
            return SerializerType.Bin;
        }

        /// <summary>Handles a request of the node's own groups.</summary>
        protected abstract CoreAnswer Handle(CoreRequest request);

        /// <summary>The value a new watch of this offset gets at once (null: none).</summary>
        protected virtual IPayloadContent? WatchValue(uint offset) => null;

        /// <summary>Whether a value of the node (group, offset other than the watches) can be subscribed.</summary>
        protected virtual bool HasValue(uint group, uint offset) => false;

        /// <summary>A client that asked for auto remove went away: remove what it created.</summary>
        protected virtual void OnClientRemoved(CoreClient client)
        {
        }

        /// <summary>Logs to the core's log and sends the line to the clients that watch the node's log.</summary>
        public void Log(SeverityType severity, string message)
        {
            Core.Log(Name, severity, message);
            // the log notifications carry the severities the engine's log handler reads (error, info, subtle)
            var sent = severity switch { SeverityType.Error => SeverityType.Error, SeverityType.Verbose => SeverityType.Subtle, _ => SeverityType.Info };
            Notify((uint)IndexOffsets.NodeLog, new LogNotification { Severity = (uint)sent, Message = message });
        }

        /// <summary>Sends a watch notification to all clients watching the offset.</summary>
        public void Notify(uint offset, IPayloadContent payload)
        {
            List<(uint Handle, CoreClient? Client, AmsAddress Receiver)> targets;
            lock (_sync)
            {
                targets = _watches.Where(w => w.Value.Group == (uint)IndexGroups.Watch && w.Value.Offset == offset).Select(w => (w.Key, w.Value.Client, w.Value.Receiver)).ToList();
            }
            foreach (var (handle, client, receiver) in targets)
                Send(handle, client, receiver, payload);
        }

        /// <summary>Sends a value that was written to the clients that subscribed it (group and offset).</summary>
        public void NotifyValue(uint group, uint offset, byte[] data)
        {
            List<(uint Handle, AmsAddress Receiver)> targets;
            lock (_sync) targets = _watches.Where(w => w.Value.Group == group && w.Value.Offset == offset).Select(w => (w.Key, w.Value.Receiver)).ToList();
            foreach (var (handle, receiver) in targets)
                Send(handle, receiver, data);
        }

        private void Send(uint handle, CoreClient? client, AmsAddress receiver, IPayloadContent payload)
            => Send(handle, receiver, SerializerFactory.Create(client?.Format ?? SerializerType.Bin)!.SerializeBinary(payload, client?.Version));

        private void Send(uint handle, AmsAddress receiver, byte[] data)
        {
            if (!IsConnected) return;
            try
            {
                var stamp = new NotificationSamplesStamp(DateTimeOffset.UtcNow, new[] { new NotificationDataSample(handle, data) });
                _ = DeviceNotificationRequestAsync(receiver, 0, 1, new[] { stamp }, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Core.Log(Name, SeverityType.Warning, $"Notification {handle} to {receiver} failed: {ex.Message}");
            }
        }

        #region ADS

        protected override Task<ResultReadBytes> OnReadAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
        {
            var (error, data) = Dispatch(sender, indexGroup, indexOffset, Math.Max(readLength, 1), ReadOnlyMemory<byte>.Empty);
            return Task.FromResult(error == AdsErrorCode.NoError ? ResultReadBytes.CreateSuccess(data, invokeId) : ResultReadBytes.CreateError(error, invokeId));
        }

        protected override Task<ResultReadWriteBytes> OnReadWriteAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            var (error, data) = Dispatch(sender, indexGroup, indexOffset, Math.Max(readLength, 1), writeData);
            return Task.FromResult(error == AdsErrorCode.NoError ? ResultReadWriteBytes.CreateSuccess(data, invokeId) : ResultReadWriteBytes.CreateError(error, invokeId));
        }

        protected override Task<ResultWrite> OnWriteAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            var (error, _) = Dispatch(sender, indexGroup, indexOffset, 0, writeData);
            return Task.FromResult(error == AdsErrorCode.NoError ? ResultWrite.CreateSuccess(invokeId) : ResultWrite.CreateError(error, invokeId));
        }

        protected override Task<ResultReadDeviceState> OnReadDeviceStateAsync(AmsAddress sender, uint invokeId, CancellationToken cancel)
            => Task.FromResult(ResultReadDeviceState.CreateSuccess(new StateInfo(AdsState.Run, 0), invokeId));

        protected override Task<ResultHandle> OnAddDeviceNotificationAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int dataLength, AmsAddress receiver, NotificationSettings settings, CancellationToken cancel)
        {
            if (indexGroup != (uint)IndexGroups.Watch && !HasValue(indexGroup, indexOffset))
                return Task.FromResult(ResultHandle.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));
            uint handle;
            CoreClient? client;
            lock (_sync)
            {
                _clients.TryGetValue(Key(sender), out client);
                handle = ++_nextHandle;
                _watches[handle] = (client, receiver ?? sender, indexGroup, indexOffset);
            }
            if (WatchValue(indexOffset) is IPayloadContent value)
            {
                // the client files the handle when this answer arrives: the first value follows a moment later
                _ = Task.Delay(100).ContinueWith(_ => Send(handle, client, receiver ?? sender, value), TaskScheduler.Default);
            }
            return Task.FromResult(ResultHandle.CreateSuccess(handle, invokeId));
        }

        protected override Task<ResultAds> OnDeleteDeviceNotificationAsync(AmsAddress sender, uint invokeId, uint notificationHandle, CancellationToken cancel)
        {
            bool removed;
            lock (_sync) removed = _watches.Remove(notificationHandle);
            return Task.FromResult(removed ? ResultAds.CreateSuccess(invokeId) : ResultAds.CreateError(AdsErrorCode.DeviceNotifyHandleInvalid, invokeId));
        }

        private static string Key(AmsAddress address) => address.ToString();

        private (AdsErrorCode Error, byte[] Data) Dispatch(AmsAddress sender, uint group, uint offset, int readLength, ReadOnlyMemory<byte> data)
        {
            CoreClient? client;
            lock (_sync) _clients.TryGetValue(Key(sender), out client);
            var request = new CoreRequest(sender, group, offset, readLength, data, client);
            CoreAnswer answer;
            try
            {
                answer = group == (uint)IndexGroups.Client ? HandleClient(request) : Handle(request);
            }
            catch (Exception ex)
            {
                Log(SeverityType.Error, $"Request 0x{group:X}/0x{offset:X} failed: {ex.Message}");
                return (AdsErrorCode.DeviceInvalidData, Array.Empty<byte>());
            }
            if (answer.Error != AdsErrorCode.NoError)
                return (answer.Error, Array.Empty<byte>());
            byte[] bytes = answer.Bytes
                ?? (answer.Payload is null ? Array.Empty<byte>()
                    : SerializerFactory.Create(request.Format)!.SerializeBinary(answer.Payload, client?.Version));
            if (readLength > 0 && bytes.Length > readLength)
                return (AdsErrorCode.DeviceInvalidSize, Array.Empty<byte>()); // the clients retry with a bigger buffer
            return (AdsErrorCode.NoError, bytes);
        }

        private CoreAnswer HandleClient(CoreRequest request)
        {
            switch (request.IndexOffset)
            {
                case IndexOffsets.ClientConnect:
                    var format = DetectFormat(request.Data.Span);
                    var indication = SerializerFactory.Create(format)!.Deserialize<ConnectIndication>(request.Data, null);
                    CoreClient client;
                    lock (_sync)
                    {
                        client = new CoreClient
                        {
                            Id = ++_nextClientId,
                            Name = indication.Name,
                            Address = request.Sender,
                            Format = format,
                            Version = indication.Version ?? new AdsVersion(),
                        };
                        _clients[Key(request.Sender)] = client;
                    }
                    Core.Log(Name, SeverityType.Verbose, $"Client {client.Id} '{client.Name}' connected from {request.Sender} ({format})");
                    return CoreAnswer.Of(new ConnectResponse { Id = client.Id, Version = client.Version });
                case IndexOffsets.ClientDisconnect:
                    RemoveClient(request.Sender, request.UInt32);
                    return CoreAnswer.Ok;
                case IndexOffsets.ClientAutoRemove:
                    if (request.Client is null) return CoreAnswer.Failed(AdsErrorCode.DeviceAccessDenied);
                    request.Client.AutoRemove = true;
                    return CoreAnswer.Ok;
                case IndexOffsets.ClientAll:
                    var all = new ClientAllResponse();
                    foreach (var c in Clients)
                        all.ClientInfos.Add(new ClientInfo { Addr = new AdsAmsAddr { NetId = c.Address.NetId, Port = (ushort)c.Address.Port }, Id = c.Id, Version = c.Version, Name = c.Name });
                    return CoreAnswer.Of(all);
                default:
                    return CoreAnswer.NotSupported;
            }
        }

        private void RemoveClient(AmsAddress sender, uint id)
        {
            CoreClient? client;
            lock (_sync)
            {
                client = _clients.Values.FirstOrDefault(c => c.Id == id && Key(c.Address) == Key(sender));
                if (client is null) return;
                _clients.Remove(Key(sender));
                foreach (var handle in _watches.Where(w => w.Value.Client == client).Select(w => w.Key).ToList())
                    _watches.Remove(handle);
            }
            Core.Log(Name, SeverityType.Verbose, $"Client {client.Id} '{client.Name}' disconnected");
            if (client.AutoRemove) OnClientRemoved(client);
        }

        #endregion
    }

    /// <summary>
    /// A node whose clients create child nodes (the server its sessions, a session its runtimes): it keeps each child with the
    /// client that created it, tells the watching clients of each child added and deleted, deletes the children of a
    /// client that asked for auto remove when it leaves, and all children when it ends.
    /// </summary>
    internal abstract class ParentNode<TChild> : CoreNode where TChild : CoreNode
    {
        private readonly Dictionary<uint, (TChild Node, CoreClient? Creator)> _children = new();
        private readonly string _kind;
        private readonly IndexOffsets _added;
        private readonly IndexOffsets _deleted;

        protected ParentNode(MeasurementCore core, ushort port, string name, uint id, string kind, IndexOffsets added, IndexOffsets deleted)
            : base(core, port, name, id)
        {
            _kind = kind;
            _added = added;
            _deleted = deleted;
        }

        internal IReadOnlyList<TChild> Children
        {
            get { lock (_children) return _children.Values.Select(c => c.Node).ToList(); }
        }

        /// <summary>The watch notification of a child added or deleted.</summary>
        protected abstract IPayloadContent AddDeleteNotification(uint id, string name);

        protected TChild AddChild(TChild node, CoreClient? creator)
        {
            node.ConnectServer();
            lock (_children) _children[node.Id] = (node, creator);
            Log(SeverityType.Normal, $"{_kind} {node.Id} '{node.Name}' created on port {node.ServerPort}");
            Notify((uint)_added, AddDeleteNotification(node.Id, node.Name));
            return node;
        }

        protected bool DeleteChild(uint id)
        {
            TChild? node;
            lock (_children)
            {
                if (!_children.Remove(id, out var entry)) return false;
                node = entry.Node;
            }
            node.Dispose();
            Log(SeverityType.Normal, $"{_kind} {id} '{node.Name}' deleted");
            Notify((uint)_deleted, AddDeleteNotification(id, node.Name));
            return true;
        }

        protected override void OnClientRemoved(CoreClient client)
        {
            List<uint> ids;
            lock (_children) ids = _children.Where(c => c.Value.Creator == client).Select(c => c.Key).ToList();
            foreach (var id in ids) DeleteChild(id);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (var child in Children) DeleteChild(child.Id);
            base.Dispose(disposing);
        }
    }
}
