// Stand-in for the maker's native measurement core (TcMeasurementCore, not served): the server node (AMS port of the
// configuration, 35200 by default): server info and configuration, error texts, and the sessions.
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using AdsVersion = TwinCAT.Measurement.Server.Client.AdsVersion;

namespace TcMeasurementCore
{
    internal sealed class ServerNode : CoreNode
    {
        /// <summary>Group of the server reset (no index offset).</summary>
        private const uint ResetGroup = 0x8001;

        private readonly Dictionary<uint, (SessionNode Node, CoreClient? Creator)> _sessions = new();

        public ServerNode(MeasurementCore core, ushort port)
            : base(core, port, string.IsNullOrEmpty(core.Configuration.Name) ? "Server" : core.Configuration.Name, 1)
        {
        }

        internal IReadOnlyList<SessionNode> Sessions
        {
            get { lock (_sessions) return _sessions.Values.Select(s => s.Node).ToList(); }
        }

        public ServerInfo Info => new ServerInfo
        {
            Addr = Addr,
            Id = Id,
            Flags = Core.Configuration.Flags,
            BaseTime = Core.Configuration.BaseTime,
            Version = MeasurementCore.Version,
            NumClients = NumClients,
            NumSessions = (ushort)Sessions.Count,
            OsType = OperatingSystem.IsWindows() ? 1u : 2u,
            ArchType = Environment.Is64BitProcess ? 2u : 1u,
            StartTime = Core.StartTime.ToFileTime(),
            Name = Name,
            FileVersion = typeof(MeasurementCore).Assembly.GetName().Version?.ToString() ?? "3.4.40.0",
            FileVersionSuffix = "stand-in",
            WorkDir = Core.Configuration.WorkDir,
        };

        protected override CoreAnswer Handle(CoreRequest request)
        {
            if (request.Group == ResetGroup)
            {
                foreach (var session in Sessions) DeleteSession(session.Id);
                return CoreAnswer.Ok;
            }
            if (request.IndexGroup == IndexGroups.SessionDelete)
                return DeleteSession(request.Offset) ? CoreAnswer.Ok : CoreAnswer.Failed(AdsErrorCode.DeviceInvalidOffset);
            if (request.IndexGroup != IndexGroups.Server)
                return CoreAnswer.NotSupported;

            switch (request.IndexOffset)
            {
                case IndexOffsets.ServerInfo:
                    return CoreAnswer.Of(new ServerInfoResponse { ServerInfo = Info });
                case IndexOffsets.ServerConfiguration when request.IsRead:
                    return CoreAnswer.Of(new ServerGetConfigurationResponse { Server = Core.Configuration });
                case IndexOffsets.ServerConfiguration:
                    Core.Configuration = request.Payload<ServerSetConfigurationIndication>().Server ?? Core.Configuration;
                    return CoreAnswer.Ok;
                case IndexOffsets.ServerErrorInfo:
                    var errors = new ErrorInfoResponse();
                    foreach (var (code, text) in MeasurementCore.ErrorTexts)
                        errors.ErrorCodes.Add(new ErrorCodeInfo { Value = code, Message = text });
                    return CoreAnswer.Of(errors);
                case IndexOffsets.ServerRemoteCount:
                    return CoreAnswer.Of(0u);
                case IndexOffsets.ServerRemoteAll:
                    return CoreAnswer.Of(new ServerRemoteAllResponse());
                case IndexOffsets.SessionCount:
                    return CoreAnswer.Of((uint)Sessions.Count);
                case IndexOffsets.SessionAll:
                    var all = new SessionAllResponse();
                    foreach (var session in Sessions) all.SessionInfos.Add(session.Info);
                    return CoreAnswer.Of(all);
                case IndexOffsets.SessionCreate:
                    return CoreAnswer.Of(CreateSession(request.Payload<SessionCreateIndication>().Session ?? new Session(), request.Client));
                default:
                    return CoreAnswer.NotSupported;
            }
        }

        private SessionCreateResponse CreateSession(Session configuration, CoreClient? creator)
        {
            var node = new SessionNode(Core, Core.NextId(), configuration);
            node.ConnectServer();
            lock (_sessions) _sessions[node.Id] = (node, creator);
            Log(SeverityType.Normal, $"Session {node.Id} '{node.Name}' created on port {node.ServerPort}");
            Notify((uint)IndexOffsets.ServerSessionAdd, new SessionAddDeleteNotification { Id = node.Id, Name = node.Name });
            return new SessionCreateResponse { Id = node.Id, Addr = node.Addr };
        }

        private bool DeleteSession(uint id)
        {
            SessionNode? node;
            lock (_sessions)
            {
                if (!_sessions.Remove(id, out var entry)) return false;
                node = entry.Node;
            }
            node.Dispose();
            Log(SeverityType.Normal, $"Session {id} '{node.Name}' deleted");
            Notify((uint)IndexOffsets.ServerSessionDelete, new SessionAddDeleteNotification { Id = id, Name = node.Name });
            return true;
        }

        protected override void OnClientRemoved(CoreClient client)
        {
            List<uint> ids;
            lock (_sessions) ids = _sessions.Where(s => s.Value.Creator == client).Select(s => s.Key).ToList();
            foreach (var id in ids) DeleteSession(id);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (var session in Sessions) DeleteSession(session.Id);
            base.Dispose(disposing);
        }
    }
}
