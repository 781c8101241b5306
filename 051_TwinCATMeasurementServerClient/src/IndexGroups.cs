namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// ADS index groups of the measurement server's nodes (server, session, runtime, pipeline, data pool).
/// Where a group addresses one element (a session, runtime, object or store), the index offset carries its id.
/// The server reset uses group 0x8001 directly.
/// </summary>
public enum IndexGroups : uint
{
    /// <summary>Connected clients of any node (<see cref="IndexOffsets.ClientConnect"/> ...).</summary>
    Client = 0x8010,
    Server = 0x8100,
    SessionDelete = 0x8102,
    /// <summary>Device notifications on the element lists and states.</summary>
    Watch = 0x8200,
    Session = 0x8300,
    RuntimeDelete = 0x8301,
    Data = 0x8400,
    DataClose = 0x8401,
    DataFrame = 0x8402,
    DataInfo = 0x8403,
    DataProperty = 0x8404,
    DataSync = 0x8405,
    DataSymbolUploadSize = 0x8406,
    DataSymbolUpload = 0x8407,
    DataSymbolUploadBlockedSize = 0x8408,
    DataSymbolUploadBlocked = 0x8409,
    /// <summary>Opens a send group on a store or data pool (offset: store id).</summary>
    SendGroupOpen = 0x8500,
    /// <summary>Offset: send group id.</summary>
    SendGroupQuery = 0x8501,
    SendGroupRead = 0x8502,
    SendGroupClose = 0x8503,
    Runtime = 0x8600,
    /// <summary>Creates a kernel object; the offset names the kind of indication.</summary>
    ObjectCreate = 0x8610,
    /// <summary>The following groups address one object (offset: object id).</summary>
    ObjectState = 0x8620,
    ObjectInfo = 0x8621,
    ObjectAdsPort = 0x8622,
    ObjectError = 0x8623,
    ObjectConfig = 0x8624,
    ObjectSortOrder = 0x8625,
    ObjectHandlerStatus = 0x8626,
    ObjectDataContextStatus = 0x8627,
    ObjectTriggerExecution = 0x8628,
    ObjectReset = 0x8629,
    ObjectResetEx = 0x862A,
    ObjectCallbacks = 0x862B,
    ObjectInvokeCallbacks = 0x862C,
    ObjectPause = 0x862D,
    ObjectResume = 0x862E,
    ObjectInvokeCallback = 0x862F,
    /// <summary>Parameter access (offset 0 single, 1 multi); the indication names object and parameter.</summary>
    ObjectParameterRead = 0x8630,
    ObjectParameterWrite = 0x8631,
    Pipeline = 0x8700,
}

/// <summary>
/// ADS index offsets within the <see cref="IndexGroups"/>.
/// </summary>
public enum IndexOffsets : uint
{
    // Client
    ClientConnect = 0x01,
    ClientDisconnect = 0x02,
    ClientAll = 0x03,
    ClientAutoRemove = 0x04,
    // Server
    ServerInfo = 0x01,
    ServerConfiguration = 0x02,
    ServerErrorInfo = 0x03,
    ServerRemoteCount = 0x04,
    ServerRemoteAll = 0x05,
    SessionCount = 0x06,
    SessionAll = 0x07,
    SessionCreate = 0x08,
    // Session
    SessionInfo = 0x11,
    SessionConfiguration = 0x12,
    RuntimeCount = 0x13,
    RuntimeAll = 0x14,
    RuntimeCreate = 0x15,
    // Data
    DataOpenFile = 0x21,
    DataOpenMem = 0x22,
    DataOpenSvdx = 0x23,
    // Watch
    ServerSessionAdd = 0x31,
    ServerSessionDelete = 0x32,
    SessionRuntimeAdd = 0x33,
    SessionRuntimeDelete = 0x34,
    PipelineStatus = 0x35,
    NodeLog = 0x36,
    // Runtime
    RuntimeInfo = 0x41,
    RuntimeStart = 0x42,
    RuntimeRestart = 0x43,
    RuntimeLoadKernel = 0x44,
    RuntimeLoadDriver = 0x45,
    RuntimeInstallDriver = 0x46,
    // ObjectCreate
    CreateObject = 0x51,
    CreatePipeline = 0x52,
    CreateStage = 0x53,
    CreateJobPool = 0x54,
    CreateTrigger = 0x55,
    CreateVirtualMachine = 0x56,
    CreateDataContext = 0x57,
    CreateDataPool = 0x58,
    CreateInputMapping = 0x59,
    CreateResultHandler = 0x5A,
    CreateSetModuleState = 0x5B,
    CreateSetModuleParameter = 0x5C,
    CreateConstValueGenerator = 0x5D,
    CreateAdsHandler = 0x61,
    CreateAlyFileHandler = 0x62,
    CreateCameraHandler = 0x63,
    CreateImageFileHandler = 0x64,
    CreateMqttHandler = 0x65,
    CreateOpcUaHandler = 0x66,
    CreateStoreHandler = 0x67,
    CreateSvdHandler = 0x68,
    CreateStorageProviderHandler = 0x69,
    CreateStorageProviderSlaveHandler = 0x6A,
    CreateVirtualSourceHandler = 0x6B,
    CreateAdsLogger = 0x71,
    CreateAnalyticsFileLogger = 0x72,
    CreateMqttLogger = 0x73,
    CreateMqttJsonLogger = 0x74,
    // Pipeline
    PipelineDataTypes = 0x81,
    PipelineSymbolInfo = 0x82,
    PipelineFinish = 0x83,
    // ObjectInvokeCallback
    CallbackText = 0x00,
    CallbackBinary = 0x01,
    // ObjectParameterRead/Write
    ParameterSingle = 0x00,
    ParameterMulti = 0x01,
}

/// <summary>
/// Parameter ids of a data area: the area number in bits 16..23, the byte offset in bits 0..15 (bit 24 marks an output area).
/// </summary>
public static class IndexOffsetHelper
{
    private const uint DATA_AREA_PID = 0x0A000000;
    private const uint OUTPUT_FLAG = 0x01000000;

    public static uint TcDataAreaPidCreateWithOffset(uint areaNo, uint byteOffset, bool output)
        => DATA_AREA_PID | (output ? OUTPUT_FLAG : 0) | ((areaNo & 0xFF) << 16) | (byteOffset & 0xFFFF);

    public static uint TcDataAreaPidGetAreaNo(uint pid) => (pid >> 16) & 0xFF;

    public static uint TcDataAreaPidGetByteOffset(uint pid) => pid & 0xFFFF;
}
