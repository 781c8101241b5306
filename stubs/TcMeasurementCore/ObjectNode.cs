// Stand-in for the maker's native measurement core (TcMeasurementCore, not served): the own AMS port of a pipeline
// or data pool object: data types and symbol info (only taken), pipeline status (follows the object state, sent to
// the status watchers), module resets and callbacks (empty answers), parameters (kept by the runtime) and send
// groups of a data pool (opened and closed; no samples are sent).
using System;
using System.Collections.Generic;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using AdsVersion = TwinCAT.Measurement.Server.Client.AdsVersion;

namespace TcMeasurementCore
{
    internal sealed class ObjectNode : CoreNode
    {
        // PipelineStatus of the engine (049): None, Config, Started, Finished, Paused
        internal const uint StatusNone = 0;
        internal const uint StatusConfig = 1;
        internal const uint StatusStarted = 2;
        internal const uint StatusFinished = 3;
        internal const uint StatusPaused = 4;

        private readonly RuntimeNode _runtime;
        private readonly KernelObject _object;
        private readonly HashSet<uint> _sendGroups = new();
        private uint _status;
        private uint _nextSendGroup;

        public ObjectNode(MeasurementCore core, RuntimeNode runtime, KernelObject obj)
            : base(core, 0, obj.Name, obj.Id)
        {
            _runtime = runtime;
            _object = obj;
        }

        public uint Status => _status;

        /// <summary>The pipeline status that goes with an object state.</summary>
        internal void FollowState(ObjectState state)
            => SetStatus(state switch
            {
                ObjectState.Op => StatusStarted,
                ObjectState.SafeOp => StatusConfig,
                _ => StatusNone,
            });

        internal void SetStatus(uint status)
        {
            if (_status == status) return;
            _status = status;
            Notify((uint)IndexOffsets.PipelineStatus, new PipelineStatusNotification { Status = status });
        }

        /// <summary>Values of the runtime's objects (object id, parameter or output id) are subscribed at the pipeline.</summary>
        protected override bool HasValue(uint group, uint offset) => _runtime.Find(group) != null;

        /// <summary>Writes a value of an object and sends it to its subscribers, as the kernel does when an output changes.</summary>
        private CoreAnswer WriteValue(uint oid, uint pid, byte[]? data)
        {
            if (!_runtime.WriteParameter(oid, pid, data)) return CoreAnswer.Failed(AdsErrorCode.DeviceInvalidOffset);
            NotifyValue(oid, pid, data ?? Array.Empty<byte>());
            return CoreAnswer.Ok;
        }

        protected override IPayloadContent? WatchValue(uint offset)
            => offset == (uint)IndexOffsets.PipelineStatus ? new PipelineStatusNotification { Status = _status } : null;

        protected override CoreAnswer Handle(CoreRequest request)
        {
            switch (request.IndexGroup)
            {
                case IndexGroups.Pipeline:
                    switch (request.IndexOffset)
                    {
                        case IndexOffsets.PipelineDataTypes:
                        case IndexOffsets.PipelineSymbolInfo:
                            return CoreAnswer.Ok;
                        case IndexOffsets.PipelineFinish:
                            SetStatus(StatusFinished);
                            return CoreAnswer.Ok;
                    }
                    return CoreAnswer.NotSupported;
                case IndexGroups.ObjectReset:
                case IndexGroups.ObjectResetEx:
                    return CoreAnswer.Ok;
                case IndexGroups.ObjectCallbacks:
                    return CoreAnswer.Of(new GetCallbacksResponse { Callbacks = "[]" });
                case IndexGroups.ObjectInvokeCallback:
                    var invoke = request.Payload<InvokeCallbackIndication>();
                    return (invoke.Flags & 1) != 0
                        ? CoreAnswer.Of(new InvokeBinaryCallbackResponse())
                        : CoreAnswer.Of(new InvokeCallbackResponse());
                case IndexGroups.ObjectParameterWrite when request.IndexOffset == IndexOffsets.ParameterSingle:
                    var write = request.Payload<ObjectSetParamIndication>();
                    return WriteValue(write.Oid, write.Pid, write.ParamData);
                case IndexGroups.SendGroupOpen:
                    lock (_sendGroups)
                    {
                        _sendGroups.Add(++_nextSendGroup);
                        return CoreAnswer.Of(new SendGroupOpenResponse { Id = _nextSendGroup });
                    }
                case IndexGroups.SendGroupQuery:
                case IndexGroups.SendGroupRead:
                    lock (_sendGroups) return _sendGroups.Contains(request.Offset) ? CoreAnswer.Ok : CoreAnswer.Failed(AdsErrorCode.DeviceInvalidOffset);
                case IndexGroups.SendGroupClose:
                    lock (_sendGroups) return _sendGroups.Remove(request.Offset) ? CoreAnswer.Ok : CoreAnswer.Failed(AdsErrorCode.DeviceInvalidOffset);
                default:
                    return !request.IsRead && HasValue(request.Group, request.Offset) ? WriteValue(request.Group, request.Offset, request.Data.ToArray()) : CoreAnswer.NotSupported;
            }
        }
    }
}
