// Stand-in for the maker's native measurement core (TcMeasurementCore, not served): the server node (AMS port of the
// configuration, 35200 by default): server info and configuration, error texts, and the sessions.
using System;
using System.Collections.Generic;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;

namespace TcMeasurementCore
{
    internal sealed class ServerNode : ParentNode<SessionNode>
    {
        /// <summary>Group of the server reset (no index offset).</summary>
        private const uint ResetGroup = 0x8001;

        public ServerNode(MeasurementCore core, ushort port)
            : base(core, port, string.IsNullOrEmpty(core.Configuration.Name) ? "Server" : core.Configuration.Name, 1,
                   "Session", IndexOffsets.ServerSessionAdd, IndexOffsets.ServerSessionDelete)
        {
        }

        internal IReadOnlyList<SessionNode> Sessions => Children;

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
                foreach (var session in Sessions) DeleteChild(session.Id);
                return CoreAnswer.Ok;
            }
            if (request.IndexGroup == IndexGroups.SessionDelete)
                return DeleteChild(request.Offset) ? CoreAnswer.Ok : CoreAnswer.Failed(AdsErrorCode.DeviceInvalidOffset);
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
                    var node = AddChild(new SessionNode(Core, Core.NextId(), request.Payload<SessionCreateIndication>().Session ?? new Session()), request.Client);
                    return CoreAnswer.Of(new SessionCreateResponse { Id = node.Id, Addr = node.Addr });
                default:
                    return CoreAnswer.NotSupported;
            }
        }

        protected override IPayloadContent AddDeleteNotification(uint id, string name) => new SessionAddDeleteNotification { Id = id, Name = name };

        protected override void OnClientRemoved(CoreClient client)
        {
            base.OnClientRemoved(client);
            // the server ends once the last client that asked for auto remove has left (041 MeaSrvProcessHandler
            // disconnects its watch client and then waits for the process to end)
            if (NumClients == 0) Core.End();
        }
    }
}
