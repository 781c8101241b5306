/*
 * Talks to one pipeline object over its own ADS port: the constructor takes the port and the
 * pipeline's id from the caller and connects, and each method maps onto a Write or
 * ReadWritePayload against the pipeline, object or watch index groups. A single status-change
 * notification is kept in _StatusHandle; InitStatusWatch registers it and raises StatusChanged,
 * and StopStatusWatch or OnDisconnect deletes it. Callback calls send an indication and size the
 * reply buffer from the expected response size.
 */
using System.Text;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client.Attributes;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Client of a pipeline object (its own ADS port): data types, symbols, status, module resets and callbacks.
/// </summary>
public class PipelineClient : NodeClient
{
    /// <summary>
    /// Handle of the status notification; 0 means none is registered, which InitStatusWatch checks
    /// before adding one.
    /// </summary>
    private uint _StatusHandle;

    /// <summary>
    /// The element id comes from the caller here, whereas RuntimeClient reads its id from the
    /// runtime after connecting.
    /// </summary>
    public PipelineClient(AmsNetId netId, ushort port, uint id, SerializerType serializationFormat)
    {
        SerializationFormat = serializationFormat;
        ElementId = id;
        Connect(netId, port);
    }

    public event EventHandler<PipelineStatusChangedEventArgs>? StatusChanged;

    /// <summary>Registers the data types the pipeline's symbols use.</summary>
    public void WriteDataTypes(byte[] typesPayload) => Write(IndexOffsets.PipelineDataTypes, IndexGroups.Pipeline, typesPayload);

    /// <summary>Gives the pipeline the symbol info generated for its port.</summary>
    public void GenerateSymbolInfo(ITcAdsSymbolInfoGen generator)
    {
        // Symbol info is generated for this client's own port; without a connection an
        // AdsException is thrown before anything is written.
        var port = Connection?.Address.Port ?? throw new AdsException("Client is not connected.");
        Write(IndexOffsets.PipelineSymbolInfo, IndexGroups.Pipeline,
            generator.GenerateSymbolInfoOfPort(port, TcSymbolHdrVer.V3, TcSymbolInfoContent.AdsTypeInfosContentByDefault));
    }

    public void InitStatusWatch()
    {
        // The guard keeps at most one registration while a handle is held; the handler forwards
        // only the Status field of each PipelineStatusNotification.
        if (_StatusHandle == 0)
            _StatusHandle = AddDeviceNotificationOnChange<PipelineStatusNotification>(IndexOffsets.PipelineStatus, IndexGroups.Watch,
                (_, status, _) => StatusChanged?.Invoke(this, new PipelineStatusChangedEventArgs(status.Status)));
    }

    public void StopStatusWatch() => DeleteDeviceNotification(ref _StatusHandle);

    /// <summary>Lets the pipeline finish its run.</summary>
    public void Finish() => Write(IndexOffsets.PipelineFinish, IndexGroups.Pipeline, 0);

    /// <summary>
    /// The object id is cast into the index offset, so the group chooses the action and the offset
    /// chooses the module.
    /// </summary>
    public void ResetModule(uint objectId) => Write((IndexOffsets)objectId, IndexGroups.ObjectReset, 0);

    /// <summary>
    /// The argument goes as UTF-8 bytes, with no terminator added here.
    /// </summary>
    public void ResetExModule(uint objectId, string argument) => Write((IndexOffsets)objectId, IndexGroups.ObjectResetEx, Encoding.UTF8.GetBytes(argument));

    public void WriteObjectParameter(uint objectId, uint parameterId, byte[] data)
        => Write(IndexOffsets.ParameterSingle, IndexGroups.ObjectParameterWrite, new ObjectSetParamIndication(objectId, parameterId, data));

    /// <summary>The callbacks of a module as JSON.</summary>
    public string GetCallbacks(uint objectId)
        => ReadWritePayload<GetCallbacksResponse>(0, IndexGroups.ObjectCallbacks, new GetCallbacksIndication(objectId, 65536), 65536).Callbacks;

    /// <summary>
    /// The reply buffer is expectedSize plus 64 bytes, e.g. 1000 gives 1064; text and binary calls
    /// share one index group and differ in the indication's last flag.
    /// </summary>
    public string InvokeCallback(uint objectId, uint callbackId, uint indexGroup, uint indexOffset, string arguments, uint expectedSize)
        => ReadWritePayload<InvokeCallbackResponse>((IndexOffsets)objectId, IndexGroups.ObjectInvokeCallback,
            new InvokeCallbackIndication(indexGroup, indexOffset, callbackId, arguments, expectedSize, false), (int)expectedSize + 64).CallbackRes;

    public byte[] InvokeCallbackBinary(uint objectId, uint callbackId, uint indexGroup, uint indexOffset, string arguments, uint expectedSize)
        => ReadWritePayload<InvokeBinaryCallbackResponse>((IndexOffsets)objectId, IndexGroups.ObjectInvokeCallback,
            new InvokeCallbackIndication(1, indexGroup, indexOffset, callbackId, expectedSize, arguments, true), (int)expectedSize + 64).CallbackRes;

    /// <summary>
    /// Invokes the callbacks in order; the results are in the same order. False if one of them fails.
    /// </summary>
    public bool TryInvokeCallbacks(uint objectId, InvokeCallbackIndication[] indications, out PayloadContent[] results)
    {
        try
        {
            // ToArray runs every call inside the try, in indication order, so an AdsException from
            // any one discards the earlier results and yields an empty array; other exceptions are
            // not caught.
            results = indications.Select(ind => ind.IsBinary
                ? (PayloadContent)new InvokeBinaryCallbackResponse { CallbackRes = InvokeCallbackBinary(objectId, ind.InvokeId, ind.IdxGrp, ind.IdxOffs, ind.CallbackInd, ind.RespSize) }
                : new InvokeCallbackResponse { CallbackRes = InvokeCallback(objectId, ind.InvokeId, ind.IdxGrp, ind.IdxOffs, ind.CallbackInd, ind.RespSize) })
                .ToArray();
            return true;
        }
        catch (AdsException ex)
        {
            Trace(ex);
            results = Array.Empty<PayloadContent>();
            return false;
        }
    }

    protected override void OnDisconnect()
    {
        // The status notification is deleted before the base disconnect runs.
        DeleteDeviceNotification(ref _StatusHandle);
        base.OnDisconnect();
    }
}
