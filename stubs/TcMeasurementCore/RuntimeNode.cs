// Stand-in for the maker's native measurement core (TcMeasurementCore, not served): a runtime node (own AMS port):
// runtime info, start/restart, drivers and kernel (only noted), and the kernel objects the engine creates: their
// ids, states, configuration and parameter bytes. Pipelines and data pools get an own AMS port (ObjectNode). Nothing
// is computed: parameters read back what was written (zeros before); an MQTT handler in Op follows its stream
// (StreamWatch) for its stream status.
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using AdsVersion = TwinCAT.Measurement.Server.Client.AdsVersion;

namespace TcMeasurementCore
{
    /// <summary>A kernel object of a runtime.</summary>
    internal sealed class KernelObject
    {
        public uint Id { get; init; }
        public IndexOffsets Kind { get; init; }
        public string Name { get; init; } = string.Empty;
        public uint TaskId { get; set; }
        public Guid Clsid { get; init; }
        public ObjectState State { get; set; }
        public CoreClient? Creator { get; init; }
        public byte[] Configuration { get; set; } = Array.Empty<byte>();
        public uint SortOrder { get; set; }
        public Dictionary<uint, byte[]> Parameters { get; } = new();
        public ObjectNode? Node { get; set; }
        /// <summary>The broker and topic of an MQTT handler, and its stream while it is in Op.</summary>
        public Mqtt? Stream { get; init; }
        public StreamWatch? Watch { get; set; }
    }

    /// <summary>The fields every kernel object indication starts with (flags, task, state, name).</summary>
    internal sealed class KernelObjectHeader : KernelObjectIndicationPayload
    {
    }

    internal sealed class RuntimeNode : CoreNode
    {
        private readonly object _sync = new();
        private readonly Dictionary<uint, KernelObject> _objects = new();
        private readonly List<string> _drivers = new();
        private readonly Runtime _configuration;
        private bool _started;
        private bool _kernelLoaded;

        public RuntimeNode(MeasurementCore core, uint id, Runtime configuration)
            : base(core, 0, string.IsNullOrEmpty(configuration.Name) ? $"Runtime_{id}" : configuration.Name, id)
        {
            _configuration = configuration;
        }

        internal IReadOnlyList<KernelObject> Objects
        {
            get { lock (_sync) return _objects.Values.ToList(); }
        }

        public RuntimeInfo Info
        {
            get
            {
                lock (_sync)
                {
                    return new RuntimeInfo
                    {
                        Id = Id,
                        NetId = Addr.NetId,
                        HostNetId = Addr.NetId,
                        Flags = _configuration.Flags,
                        BaseTime = _configuration.RtBaseTime,
                        Version = MeasurementCore.Version,
                        AdsState = (ushort)(_started ? AdsState.Run : AdsState.Stop),
                        NumPorts = (ushort)(1 + _objects.Values.Count(o => o.Node != null)),
                        NumClients = NumClients,
                        NumDrivers = (ushort)_drivers.Count,
                        NumObjects = (ushort)_objects.Count,
                        OsMemoryAvailable = _configuration.OsMemory,
                        RtMemoryAvailable = _configuration.RtMemory,
                        Name = Name,
                    };
                }
            }
        }

        protected override CoreAnswer Handle(CoreRequest request)
        {
            switch (request.IndexGroup)
            {
                case IndexGroups.Runtime:
                    return HandleRuntime(request);
                case IndexGroups.ObjectCreate:
                    return CoreAnswer.Of(Create(request));
                case IndexGroups.ObjectState:
                    var set = request.Payload<ObjectSetStateIndication>();
                    return SetState(set.Oid, (ObjectState)set.State) ? CoreAnswer.Ok : CoreAnswer.Failed(AdsErrorCode.DeviceInvalidOffset);
                case IndexGroups.ObjectParameterRead when request.IndexOffset == IndexOffsets.ParameterSingle:
                    var get = request.Payload<ObjectGetParamIndication>();
                    return ReadParameter(get.Oid, get.Pid, (int)get.ParamSize) is byte[] value ? CoreAnswer.Of(value) : CoreAnswer.Failed(AdsErrorCode.DeviceInvalidOffset);
                case IndexGroups.ObjectParameterWrite when request.IndexOffset == IndexOffsets.ParameterSingle:
                    var write = request.Payload<ObjectSetParamIndication>();
                    return WriteParameter(write.Oid, write.Pid, write.ParamData) ? CoreAnswer.Ok : CoreAnswer.Failed(AdsErrorCode.DeviceInvalidOffset);
            }

            var obj = Find(request.Offset);
            if (obj is null)
                return request.Group >= (uint)IndexGroups.ObjectState && request.Group <= (uint)IndexGroups.ObjectParameterWrite
                    ? CoreAnswer.Failed(AdsErrorCode.DeviceInvalidOffset) : CoreAnswer.NotSupported;
            switch (request.IndexGroup)
            {
                case IndexGroups.ObjectInfo:
                    return CoreAnswer.Of(InfoOf(obj));
                case IndexGroups.ObjectAdsPort:
                    return CoreAnswer.Of(BitConverter.GetBytes(obj.Node?.ServerPort ?? 0));
                case IndexGroups.ObjectError:
                    return CoreAnswer.Of(BitConverter.GetBytes(0));
                case IndexGroups.ObjectConfig:
                    lock (_sync) obj.Configuration = request.Data.ToArray();
                    return CoreAnswer.Ok;
                case IndexGroups.ObjectSortOrder:
                    lock (_sync) obj.SortOrder = request.UInt32;
                    return CoreAnswer.Ok;
                case IndexGroups.ObjectHandlerStatus:
                    return CoreAnswer.Of(new StreamStatus { State = obj.Stream is null ? (uint)obj.State : obj.Watch?.State ?? StreamWatch.StateNone });
                case IndexGroups.ObjectDataContextStatus:
                    return CoreAnswer.Of(new DataContextStatus());
                case IndexGroups.ObjectTriggerExecution:
                    return CoreAnswer.Ok;
                case IndexGroups.ObjectPause:
                    obj.Node?.SetStatus(ObjectNode.StatusPaused);
                    return CoreAnswer.Ok;
                case IndexGroups.ObjectResume:
                    obj.Node?.SetStatus(ObjectNode.StatusStarted);
                    return CoreAnswer.Ok;
                default:
                    return CoreAnswer.NotSupported;
            }
        }

        private CoreAnswer HandleRuntime(CoreRequest request)
        {
            switch (request.IndexOffset)
            {
                case IndexOffsets.RuntimeInfo:
                    return CoreAnswer.Of(Info);
                case IndexOffsets.RuntimeStart:
                    lock (_sync) _started = true;
                    Log(SeverityType.Normal, "Runtime started");
                    return CoreAnswer.Ok;
                case IndexOffsets.RuntimeRestart:
                    foreach (var obj in Objects) Remove(obj);
                    lock (_sync)
                    {
                        _drivers.Clear();
                        _kernelLoaded = false;
                        _started = true;
                    }
                    Log(SeverityType.Normal, "Runtime restarted");
                    return CoreAnswer.Ok;
                case IndexOffsets.RuntimeLoadKernel:
                    if (!_started) return CoreAnswer.Failed(AdsErrorCode.DeviceInvalidState);
                    lock (_sync) _kernelLoaded = true;
                    return CoreAnswer.Ok;
                case IndexOffsets.RuntimeLoadDriver:
                    var load = request.Payload<DriverLoadIndication>();
                    lock (_sync) _drivers.Add(load.Driver?.Path ?? string.Empty);
                    Log(SeverityType.Normal, $"Driver '{load.Driver?.Path}' loaded");
                    return CoreAnswer.Ok;
                case IndexOffsets.RuntimeInstallDriver:
                    request.Payload<DriverInstallIndication>();
                    return CoreAnswer.Ok;
                default:
                    return CoreAnswer.NotSupported;
            }
        }

        private ObjectCreateResponse Create(CoreRequest request)
        {
            if (!_kernelLoaded)
                Log(SeverityType.Warning, "Object created before the measurement kernel was loaded");
            string name;
            uint taskId;
            ObjectState state;
            Guid clsid = Guid.Empty;
            Mqtt? stream = null;
            byte[] initData = Array.Empty<byte>();
            if (request.IndexOffset == IndexOffsets.CreateObject)
            {
                var tcom = request.Payload<ObjectCreateIndication>().Object ?? new TComObject();
                (name, taskId, state, clsid, initData) = (tcom.Name, tcom.TaskId, (ObjectState)tcom.State, tcom.Clsid, tcom.InitData ?? initData);
            }
            else if (request.IndexOffset == IndexOffsets.CreateMqttHandler)
            {
                var handler = request.Payload<CreateMqttHandlerIndication>();
                (name, taskId, state, stream) = (handler.Name, handler.TaskId, (ObjectState)handler.State, handler.MqttHandler?.MqttConfig ?? new Mqtt());
            }
            else
            {
                var header = request.Payload<KernelObjectHeader>();
                (name, taskId, state) = (header.Name, header.TaskId, (ObjectState)header.State);
            }
            if (state == ObjectState.Invalid || state == ObjectState.Init) state = ObjectState.PreOp;

            var obj = new KernelObject
            {
                Id = Core.NextObjectId(),
                Kind = request.IndexOffset,
                Name = string.IsNullOrEmpty(name) ? $"{request.IndexOffset}_{Core.NextId()}" : name,
                TaskId = taskId,
                Clsid = clsid,
                State = state,
                Creator = request.Client,
                Stream = stream,
            };
            ReadInitData(initData, obj.Parameters);
            obj.Watch = state == ObjectState.Op && stream != null ? new StreamWatch(stream) : null;
            if (obj.Kind == IndexOffsets.CreatePipeline || obj.Kind == IndexOffsets.CreateDataPool)
            {
                obj.Node = new ObjectNode(Core, this, obj);
                obj.Node.ConnectServer();
                obj.Node.FollowState(obj.State);
            }
            lock (_sync) _objects[obj.Id] = obj;
            Log(SeverityType.Verbose, $"{obj.Kind} 0x{obj.Id:X} '{obj.Name}' created ({obj.State})");
            return new ObjectCreateResponse { Id = obj.Id, State = (ushort)obj.State, Port = obj.Node?.ServerPort ?? 0 };
        }

        /// <summary>
        /// The parameter values of a module's init data (PTCID and bytes per entry), which the module starts with, read
        /// as 049 reads the block it sends (ParseInitDataHelper); none without a header.
        /// </summary>
        private static void ReadInitData(byte[] data, Dictionary<uint, byte[]> parameters)
        {
            if (data.Length < 12) return;
            foreach (var entry in TwinCAT.Measurement.Engine.ParseInitDataHelper.ParseInitDataEntries(data))
                parameters[entry.IndexOffset] = entry.Data;
        }

        internal KernelObject? Find(uint id)
        {
            lock (_sync) return _objects.TryGetValue(id, out var obj) ? obj : null;
        }

        /// <summary>Sets the state of an object; Init removes it.</summary>
        private bool SetState(uint id, ObjectState state)
        {
            var obj = Find(id);
            if (obj is null) return state == ObjectState.Init; // already gone
            if (state == ObjectState.Init || state == ObjectState.Invalid)
            {
                Remove(obj);
                return true;
            }
            lock (_sync) obj.State = state;
            obj.Node?.FollowState(state);
            // an MQTT handler reads its stream in Op only
            if (obj.Stream != null && (state == ObjectState.Op) != (obj.Watch != null))
            {
                obj.Watch?.Dispose();
                obj.Watch = state == ObjectState.Op ? new StreamWatch(obj.Stream) : null;
            }
            return true;
        }

        private void Remove(KernelObject obj)
        {
            lock (_sync) _objects.Remove(obj.Id);
            obj.Node?.Dispose();
            obj.Watch?.Dispose();
            Log(SeverityType.Verbose, $"{obj.Kind} 0x{obj.Id:X} '{obj.Name}' removed");
        }

        internal byte[]? ReadParameter(uint id, uint pid, int size)
        {
            var obj = Find(id);
            if (obj is null) return null;
            var value = new byte[Math.Max(size, 0)];
            lock (_sync)
            {
                if (obj.Parameters.TryGetValue(pid, out var stored))
                    Array.Copy(stored, value, Math.Min(stored.Length, value.Length));
            }
            return value;
        }

        internal bool WriteParameter(uint id, uint pid, byte[]? data)
        {
            var obj = Find(id);
            if (obj is null) return false;
            lock (_sync) obj.Parameters[pid] = data ?? Array.Empty<byte>();
            if (pid == 0x03002060u && data is { Length: >= 4 }) obj.TaskId = BitConverter.ToUInt32(data, 0);
            return true;
        }

        private ObjectInfo InfoOf(KernelObject obj) => new ObjectInfo
        {
            Id = obj.Id,
            Port = obj.Node?.ServerPort ?? 0,
            State = (ushort)obj.State,
            TaskId = obj.TaskId,
            ParentId = Id,
            Clsid = obj.Clsid,
            Name = obj.Name,
        };

        protected override void OnClientRemoved(CoreClient client)
        {
            foreach (var obj in Objects.Where(o => o.Creator == client)) Remove(obj);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (var obj in Objects) Remove(obj);
            base.Dispose(disposing);
        }
    }
}
