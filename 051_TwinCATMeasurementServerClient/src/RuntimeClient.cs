/*
 * Drives one runtime node: it connects either directly or from the NetId string and port of a
 * RuntimeCreateResponse, and once connected reads RuntimeInfo to fill ElementId, ElementName and
 * BaseTime. The runtime part starts or restarts it and loads the kernel and drivers; every Create
 * method funnels through one private Create that posts the indication to the object-create group,
 * using the offset to pick the object kind. The object part addresses existing objects mostly by
 * placing the object id in the index offset, while state and parameter calls carry the id inside
 * their indication instead.
 */
using TwinCAT.Ads;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Client of a runtime: starts it, loads drivers and the measurement kernel, creates the kernel objects
/// and reads and writes their states and parameters.
/// </summary>
public class RuntimeClient : NodeClient
{
    /// <summary>
    /// The net id string is parsed into an AmsNetId; the port is used as returned by the create
    /// call.
    /// </summary>
    public void Connect(RuntimeCreateResponse createResponse) => Connect(new AmsNetId(createResponse.NetId), createResponse.Port);

    protected override void OnConnected()
    {
        // The base connect handling runs first and only then is the runtime queried, so id, name
        // and base time are taken from the runtime rather than from the caller.
        base.OnConnected();
        var info = GetRuntimeInfo();
        ElementId = info.Id;
        ElementName = info.Name;
        BaseTime = info.BaseTime;
    }

    #region Runtime

    public RuntimeInfo GetRuntimeInfo() => ReadPayload<RuntimeInfo>(IndexOffsets.RuntimeInfo, IndexGroups.Runtime, 1024);

    public void StartRuntime() => Write(IndexOffsets.RuntimeStart, IndexGroups.Runtime, 0);

    /// <summary>Restarts the runtime; its objects and loaded drivers are gone afterwards.</summary>
    public void RestartRuntime() => Write(IndexOffsets.RuntimeRestart, IndexGroups.Runtime, 0);

    public void LoadMeasurementKernel() => Write(IndexOffsets.RuntimeLoadKernel, IndexGroups.Runtime, 0);

    public void LoadDriver(string path)
    {
        var indication = new DriverLoadIndication();
        // Only the path of the driver is filled in; every other field keeps the default of a new
        // DriverLoadIndication.
        indication.Driver.Path = path;
        Write(IndexOffsets.RuntimeLoadDriver, IndexGroups.Runtime, indication);
    }

    /// <summary>Installs a versioned driver (library id and repository) in the runtime.</summary>
    public void InstallDriver(DriverInstallIndication indication) => Write(IndexOffsets.RuntimeInstallDriver, IndexGroups.Runtime, indication);

    #endregion

    #region Create objects

    /// <summary>
    /// Every creation uses the ObjectCreate group with a 64-byte reply buffer; only the offset
    /// differs. The indication's type is not checked against the kind here, so the public wrappers
    /// are what pair each indication class with its offset.
    /// </summary>
    private ObjectCreateResponse Create(IndexOffsets kind, IPayloadContent indication)
        => ReadWritePayload<ObjectCreateResponse>(kind, IndexGroups.ObjectCreate, indication, 64);

    /// <summary>
    /// Each wrapper fixes one offset, e.g. CreateStage sends to IndexOffsets.CreateStage; adding an
    /// object kind means a new offset and a new wrapper calling Create.
    /// </summary>
    public ObjectCreateResponse CreateObject(ObjectCreateIndication indication) => Create(IndexOffsets.CreateObject, indication);
    public ObjectCreateResponse CreatePipeline(CreatePipelineIndication indication) => Create(IndexOffsets.CreatePipeline, indication);
    public ObjectCreateResponse CreateStage(CreateStageIndication indication) => Create(IndexOffsets.CreateStage, indication);
    public ObjectCreateResponse CreateJobPool(CreateJobPoolIndication indication) => Create(IndexOffsets.CreateJobPool, indication);
    public ObjectCreateResponse CreateTrigger(CreateTriggerIndication indication) => Create(IndexOffsets.CreateTrigger, indication);
    public ObjectCreateResponse CreateVirtualMachine(CreateVirtualMachineIndication indication) => Create(IndexOffsets.CreateVirtualMachine, indication);
    public ObjectCreateResponse CreateDataContext(CreateDataContextIndication indication) => Create(IndexOffsets.CreateDataContext, indication);
    public ObjectCreateResponse CreateDataPool(CreateDataPoolIndication indication) => Create(IndexOffsets.CreateDataPool, indication);
    public ObjectCreateResponse CreateInputMapping(CreateInputMappingIndication indication) => Create(IndexOffsets.CreateInputMapping, indication);
    public ObjectCreateResponse CreateResultHandler(CreateResultHandlerIndication indication) => Create(IndexOffsets.CreateResultHandler, indication);
    public ObjectCreateResponse CreateSetModuleState(CreateSetModuleStateIndication indication) => Create(IndexOffsets.CreateSetModuleState, indication);
    public ObjectCreateResponse CreateConstValueGenerator(CreateConstValueGeneratorIndication indication) => Create(IndexOffsets.CreateConstValueGenerator, indication);
    public ObjectCreateResponse CreateSetModuleParameter(CreateSetModuleParameterIndication indication) => Create(IndexOffsets.CreateSetModuleParameter, indication);
    public ObjectCreateResponse CreateAdsHandler(CreateAdsHandlerIndication indication) => Create(IndexOffsets.CreateAdsHandler, indication);
    public ObjectCreateResponse CreateAlyFileHandler(CreateAlyFileHandlerIndication indication) => Create(IndexOffsets.CreateAlyFileHandler, indication);
    public ObjectCreateResponse CreateCameraHandler(CreateCameraHandlerIndication indication) => Create(IndexOffsets.CreateCameraHandler, indication);
    public ObjectCreateResponse CreateImageFileHandler(CreateImageFileHandlerIndication indication) => Create(IndexOffsets.CreateImageFileHandler, indication);
    public ObjectCreateResponse CreateMqttHandler(CreateMqttHandlerIndication indication) => Create(IndexOffsets.CreateMqttHandler, indication);
    public ObjectCreateResponse CreateOpcHandler(CreateOpcUaHandlerIndication indication) => Create(IndexOffsets.CreateOpcUaHandler, indication);
    public ObjectCreateResponse CreateStoreHandler(CreateStoreHandlerIndication indication) => Create(IndexOffsets.CreateStoreHandler, indication);
    public ObjectCreateResponse CreateSvdHandler(CreateSvdHandlerIndication indication) => Create(IndexOffsets.CreateSvdHandler, indication);
    public ObjectCreateResponse CreateStorageProviderHandler(CreateStorageProviderHandlerIndication indication) => Create(IndexOffsets.CreateStorageProviderHandler, indication);
    public ObjectCreateResponse CreateStorageProviderSlaveHandler(CreateStorageProviderSlaveHandlerIndication indication) => Create(IndexOffsets.CreateStorageProviderSlaveHandler, indication);
    public ObjectCreateResponse CreateVirtualSourceHandler(CreateVirtualSourceHandlerIndication indication) => Create(IndexOffsets.CreateVirtualSourceHandler, indication);
    public ObjectCreateResponse CreateAdsLogger(CreateAdsLoggerIndication indication) => Create(IndexOffsets.CreateAdsLogger, indication);
    public ObjectCreateResponse CreateAnalyticsFileLogger(CreateAnalyticsFileLoggerIndication indication) => Create(IndexOffsets.CreateAnalyticsFileLogger, indication);
    public ObjectCreateResponse CreateMqttLogger(CreateMqttLoggerIndication indication) => Create(IndexOffsets.CreateMqttLogger, indication);
    public ObjectCreateResponse CreateMqttJsonLogger(CreateMqttJsonLoggerIndication indication) => Create(IndexOffsets.CreateMqttJsonLogger, indication);

    #endregion

    #region Objects

    /// <summary>
    /// Offset 0 is sent here; the object id travels in the indication's Oid and the state through
    /// its ObjectState property.
    /// </summary>
    public void ObjectSetState(uint objectId, ObjectState state)
        => Write(0, IndexGroups.ObjectState, new ObjectSetStateIndication { Oid = objectId, ObjectState = state });

    /// <summary>
    /// From here on the object id is cast into the index offset, and the index group selects what
    /// is read or written.
    /// </summary>
    public ObjectInfo GetObjectInfo(uint objectId) => ReadPayload<ObjectInfo>((IndexOffsets)objectId, IndexGroups.ObjectInfo, 1024);

    /// <summary>
    /// Two bytes are read and decoded by BitConverter in host byte order, e.g. bytes 0x53 0x03 give
    /// port 851 on a little-endian host.
    /// </summary>
    public ushort ReadObjectAdsPort(uint objectId) => BitConverter.ToUInt16(ReadBytes((IndexOffsets)objectId, IndexGroups.ObjectAdsPort, 2), 0);

    /// <summary>
    /// Four bytes are decoded as a signed 32-bit value, also in host byte order.
    /// </summary>
    public int ReadObjectError(uint objectId) => BitConverter.ToInt32(ReadBytes((IndexOffsets)objectId, IndexGroups.ObjectError, 4), 0);

    /// <summary>
    /// Handler and data-context status use 64-byte reply buffers.
    /// </summary>
    public StreamStatus ReadHandlerStatus(uint objectId) => ReadPayload<StreamStatus>((IndexOffsets)objectId, IndexGroups.ObjectHandlerStatus, 64);

    public DataContextStatus ReadDataContextStatus(uint objectId) => ReadPayload<DataContextStatus>((IndexOffsets)objectId, IndexGroups.ObjectDataContextStatus, 64);

    /// <summary>
    /// Replaces the configuration of an object (it must be in PreOp).
    /// </summary>
    public void SetConfig(uint objectId, IPayloadContent configuration) => Write((IndexOffsets)objectId, IndexGroups.ObjectConfig, configuration);

    /// <summary>
    /// The sort order is sent as four bytes in host byte order.
    /// </summary>
    public void WriteObjectSortOrder(uint objectId, uint sortOrder) => Write((IndexOffsets)objectId, IndexGroups.ObjectSortOrder, BitConverter.GetBytes(sortOrder));

    /// <summary>
    /// The indication is serialized explicitly and sent as raw bytes; the requested size goes both
    /// into the indication and as the read length, e.g. 8 asks for and reads 8 bytes.
    /// </summary>
    public byte[] ReadObjectParameter(uint objectId, uint parameterId, int size)
        => ReadWriteBytes(IndexOffsets.ParameterSingle, IndexGroups.ObjectParameterRead, Serialize(new ObjectGetParamIndication(objectId, parameterId, (uint)size)), size);

    /// <summary>
    /// The object and parameter ids go inside the indication at the ParameterSingle offset, the
    /// same message PipelineClient.WriteObjectParameter sends.
    /// </summary>
    public void WriteObjectParameter(uint objectId, uint parameterId, byte[] data)
        => Write(IndexOffsets.ParameterSingle, IndexGroups.ObjectParameterWrite, new ObjectSetParamIndication(objectId, parameterId, data));

    /// <summary>Runs a pipeline once and waits at most timeout ms for it.</summary>
    public void TriggerPipelineExecution(uint objectId, uint timeout) => Write((IndexOffsets)objectId, IndexGroups.ObjectTriggerExecution, BitConverter.GetBytes(timeout));

    /// <summary>
    /// Pause and resume, like TriggerPipelineExecution, send the timeout as four bytes to the
    /// object's own offset.
    /// </summary>
    public void Pause_Pipeline(uint objectId, uint timeout) => Write((IndexOffsets)objectId, IndexGroups.ObjectPause, BitConverter.GetBytes(timeout));

    public void Resume_Pipeline(uint objectId, uint timeout) => Write((IndexOffsets)objectId, IndexGroups.ObjectResume, BitConverter.GetBytes(timeout));

    #endregion
}
