// Stand-in for the maker's native measurement core (TcMeasurementCore, not served): a session node (own AMS port):
// session info and configuration and the runtimes of the session. Stores (IndexGroups.Data*) are not kept.
using System;
using System.Collections.Generic;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;

namespace TcMeasurementCore
{
    internal sealed class SessionNode : ParentNode<RuntimeNode>
    {
        private Session _configuration;

        public SessionNode(MeasurementCore core, uint id, Session configuration)
            : base(core, 0, string.IsNullOrEmpty(configuration.Name) ? $"Session_{id}" : configuration.Name, id,
                   "Runtime", IndexOffsets.SessionRuntimeAdd, IndexOffsets.SessionRuntimeDelete)
        {
            _configuration = configuration;
        }

        internal IReadOnlyList<RuntimeNode> Runtimes => Children;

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
                return DeleteChild(request.Offset) ? CoreAnswer.Ok : CoreAnswer.Failed(AdsErrorCode.DeviceInvalidOffset);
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
                    var node = AddChild(new RuntimeNode(Core, Core.NextId(), request.Payload<RuntimeCreateIndication>().Runtime ?? new Runtime()), request.Client);
                    return CoreAnswer.Of(new RuntimeCreateResponse { Id = node.Id, NetId = node.Addr.NetId.ToString(), Port = node.ServerPort });
                default:
                    return CoreAnswer.NotSupported;
            }
        }

        protected override IPayloadContent AddDeleteNotification(uint id, string name) => new RuntimeAddDeleteNotification { Id = id, Name = name };
    }
}
