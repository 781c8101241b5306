// Stand-in for the maker's native measurement core (TcMeasurementCore, not served): a session node (own AMS port):
// session info and configuration and the runtimes of the session. Stores (IndexGroups.Data*) are not kept.
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using AdsVersion = TwinCAT.Measurement.Server.Client.AdsVersion;

namespace TcMeasurementCore
{
    internal sealed class SessionNode : CoreNode
    {
        private readonly Dictionary<uint, (RuntimeNode Node, CoreClient? Creator)> _runtimes = new();
        private Session _configuration;

        public SessionNode(MeasurementCore core, uint id, Session configuration)
            : base(core, 0, string.IsNullOrEmpty(configuration.Name) ? $"Session_{id}" : configuration.Name, id)
        {
            _configuration = configuration;
        }

        internal IReadOnlyList<RuntimeNode> Runtimes
        {
            get { lock (_runtimes) return _runtimes.Values.Select(r => r.Node).ToList(); }
        }

        public SessionInfo Info => new SessionInfo
        {
            Addr = Addr,
            Id = Id,
            Flags = _configuration.Flags,
            BaseTime = Core.Configuration.BaseTime,
            Version = MeasurementCore.Version,
            NumClients = NumClients,
            NumRuntimes = (ushort)Runtimes.Count,
            Name = Name,
            WorkDir = _configuration.WorkDir,
        };

        protected override CoreAnswer Handle(CoreRequest request)
        {
            if (request.IndexGroup == IndexGroups.RuntimeDelete)
                return DeleteRuntime(request.Offset) ? CoreAnswer.Ok : CoreAnswer.Failed(AdsErrorCode.DeviceInvalidOffset);
            if (request.IndexGroup != IndexGroups.Session)
                return CoreAnswer.NotSupported;

            switch (request.IndexOffset)
            {
                case IndexOffsets.SessionInfo:
                    return CoreAnswer.Of(new SessionInfoResponse { SessionInfo = Info });
                case IndexOffsets.SessionConfiguration when request.IsRead:
                    return CoreAnswer.Of(new SessionGetConfigResponse { Session = _configuration });
                case IndexOffsets.SessionConfiguration:
                    _configuration = request.Payload<Session>();
                    return CoreAnswer.Ok;
                case IndexOffsets.RuntimeCount:
                    return CoreAnswer.Of((uint)Runtimes.Count);
                case IndexOffsets.RuntimeAll:
                    var all = new RuntimeAllResponse();
                    foreach (var runtime in Runtimes) all.RuntimeInfos.Add(runtime.Info);
                    return CoreAnswer.Of(all);
                case IndexOffsets.RuntimeCreate:
                    return CoreAnswer.Of(CreateRuntime(request.Payload<RuntimeCreateIndication>().Runtime ?? new Runtime(), request.Client));
                default:
                    return CoreAnswer.NotSupported;
            }
        }

        private RuntimeCreateResponse CreateRuntime(Runtime configuration, CoreClient? creator)
        {
            var node = new RuntimeNode(Core, Core.NextId(), configuration);
            node.ConnectServer();
            lock (_runtimes) _runtimes[node.Id] = (node, creator);
            Log(SeverityType.Normal, $"Runtime {node.Id} '{node.Name}' created on port {node.ServerPort}");
            Notify((uint)IndexOffsets.SessionRuntimeAdd, new RuntimeAddDeleteNotification { Id = node.Id, Name = node.Name });
            return new RuntimeCreateResponse { Id = node.Id, NetId = node.Addr.NetId.ToString(), Port = node.ServerPort };
        }

        private bool DeleteRuntime(uint id)
        {
            RuntimeNode? node;
            lock (_runtimes)
            {
                if (!_runtimes.Remove(id, out var entry)) return false;
                node = entry.Node;
            }
            node.Dispose();
            Log(SeverityType.Normal, $"Runtime {id} '{node.Name}' deleted");
            Notify((uint)IndexOffsets.SessionRuntimeDelete, new RuntimeAddDeleteNotification { Id = id, Name = node.Name });
            return true;
        }

        protected override void OnClientRemoved(CoreClient client)
        {
            List<uint> ids;
            lock (_runtimes) ids = _runtimes.Where(r => r.Value.Creator == client).Select(r => r.Key).ToList();
            foreach (var id in ids) DeleteRuntime(id);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (var runtime in Runtimes) DeleteRuntime(runtime.Id);
            base.Dispose(disposing);
        }
    }
}
