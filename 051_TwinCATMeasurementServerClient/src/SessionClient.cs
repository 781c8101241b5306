using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Server.Client;



/// <summary>
/// Client to access a session
/// </summary>
public class SessionClient : NodeClient
{
    /// <summary>
    /// handle for add notification
    /// </summary>
    private uint RuntimeAddHandle;
    /// <summary>
    /// handle for delete notification
    /// </summary>
    private uint RuntimeDeleteHandle;


    #region Constructors

    /// <summary>
    /// Empty constructors
    /// </summary>
    public SessionClient()
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="SessionClient"/> class.
    /// </summary>
    public SessionClient(SessionCreateResponse createResponse, SerializerType SerializationFormat = SerializerType.Bin) : this()
    {
        // The format is assigned before Connect so it is already in place when OnConnected issues
        // its first payload read.
        this.SerializationFormat = SerializationFormat;
        Connect(createResponse);
    }
    #endregion Constructors
    /// <summary>
    /// Contains all connected clients
    /// </summary>
    private List<ClientInfo>? _ConnectedClients;

    /// <summary>
    /// readonly property to get a readonly list of <see cref="ClientInfo"/>
    /// </summary>
    public ReadOnlyCollection<ClientInfo> Clients => (ConnectedClients ?? new List<ClientInfo>()).AsReadOnly();

    /// <summary>
    /// List of client info objects
    /// </summary>
    protected List<ClientInfo>? ConnectedClients { get => _ConnectedClients; set { if (value != _ConnectedClients) _ConnectedClients = value; } }


    /// <summary>
    /// Occurs when a runtime is added to the session or deleted
    /// </summary>
    public event EventHandler<ContentChangedEventArgs<RuntimeAddDeleteNotification>>? RuntimeContentChanged
    {
        // Server notifications are registered only when the first handler arrives. The null check
        // must come before +=, because the field is non-null afterwards.
        add
        {
            if (_RuntimeContentChanged is null)
            {
                AddRuntimeAddDeleteNotification();
            }

            _RuntimeContentChanged += value;
        }

        // The handler is removed before the null check, so the notifications are released only
        // after the last handler is gone.
        remove
        {
            _RuntimeContentChanged -= value;
            if (_RuntimeContentChanged is null)
                RemoveRuntimeAddDeleteNotification();
        }
    }

    /// <summary>
    /// backing field for <see cref="RuntimeContentChanged"/>
    /// </summary>
    private event EventHandler<ContentChangedEventArgs<RuntimeAddDeleteNotification>>? _RuntimeContentChanged;


    /// <summary>
    /// handle runtime add and delete notifications from the server
    /// </summary>
    private void OnRuntimeAddRemove(uint Handle, RuntimeAddDeleteNotification notification, long Timestamp)
    {
        // The two checks are independent ifs rather than else-if. The side without an item is
        // passed as null, not as an empty array, so RuntimeContentChanged handlers must check
        // Added and Removed for null.
        if (Handle == RuntimeAddHandle)
        {
            RaiseRuntimeContentChanged(new[] { notification }, null);
        }
        if (Handle == RuntimeDeleteHandle)
        {
            RaiseRuntimeContentChanged(null, new[] { notification });
        }

    }

    ///<summary>
    /// raises <see cref="RuntimeContentChanged"/>
    /// </summary>
    private void RaiseRuntimeContentChanged(RuntimeAddDeleteNotification[]? Added, RuntimeAddDeleteNotification[]? Removed)
    {
        _RuntimeContentChanged?.Invoke(this, new(Added, Removed));
    }

    /// <summary>
    /// add notification handles
    /// </summary>
    private void AddRuntimeAddDeleteNotification()
    {
        // Each handle is registered only while it is 0, so repeated calls from the accessor and
        // OnConnected do not register twice.
        if (RuntimeAddHandle == 0)
        {
            RuntimeAddHandle = AddDeviceNotificationOnChange<RuntimeAddDeleteNotification>(
                IndexOffsets.SessionRuntimeAdd,
                IndexGroups.Watch,
                this.OnRuntimeAddRemove);
        }
        if (RuntimeDeleteHandle == 0)
        {
            RuntimeDeleteHandle = AddDeviceNotificationOnChange<RuntimeAddDeleteNotification>(
                IndexOffsets.SessionRuntimeDelete,
                IndexGroups.Watch,
                this.OnRuntimeAddRemove);
        }
    }

    /// <summary>
    /// delete notification handles
    /// </summary>
    private void RemoveRuntimeAddDeleteNotification()
    {
        // The handles are passed by reference so the fields themselves are updated.
        // AddRuntimeAddDeleteNotification registers again only for a handle that is 0.
        DeleteDeviceNotification(ref RuntimeAddHandle);
        DeleteDeviceNotification(ref RuntimeDeleteHandle);
    }

    /// <summary>
    /// Create runtime indication
    /// </summary>
    protected virtual RuntimeCreateIndication CreateIndication(Runtime runtime)
    {
        return new()
        {
            Runtime = runtime
        };
    }
    /// <summary>
    /// Create runtime indication
    /// </summary>
    protected virtual RuntimeCreateIndication CreateIndication(uint rtBaseTime)
    {
        // This overload is virtual, so derived clients can change every runtime created from a
        // base time alone, both in-process and remote.
        return new(new Runtime()
        {
            RtBaseTime = rtBaseTime
        });
    }
    #region Connect

    /// <summary>
    /// Connects this client to a session using <see cref="AdsSessionData"/> made from <see cref="SessionCreateResponse"/>
    /// </summary>
    public void Connect(SessionCreateResponse createResponse)
    => Connect(createResponse.Addr.NetId, createResponse.Addr.Port);
    #endregion Connect



    /// <summary>
    /// Loads the session configuration from the tcmeassrv.xml file on the remote TwinCAT Measurement system.
    /// </summary>
    /// <returns></returns>
    public async Task<Session> ReadConfigurationAsync()
    => (await ReadPayloadAsync<SessionGetConfigResponse>(IndexOffsets.SessionConfiguration, IndexGroups.Session, 1024)).Session;

    /// <summary>
    /// Loads the session configuration from the tcmeassrv.xml file on the remote TwinCAT Measurement system.
    /// </summary>
    /// <returns></returns>
    public Session ReadConfiguration()
    => ReadPayload<SessionGetConfigResponse>(IndexOffsets.SessionConfiguration, IndexGroups.Session, 1024).Session;

    /// <summary>
    /// Writing to the ADS method DEFAULT_SETTINGS_FILE_SET automatically overwrites the new configuration in the tcmeassrv.xml file on the remote TwinCAT Measurement system.
    /// </summary>
    public async Task WriteConfigurationAsync(Session Configuration)
        => await WriteAsync(IndexOffsets.SessionConfiguration, IndexGroups.Session, Configuration);

    /// <summary>
    /// Writing to the ADS method DEFAULT_SETTINGS_FILE_SET automatically overwrites the new configuration in the tcmeassrv.xml file on the remote TwinCAT Measurement system.
    /// </summary>
    public void WriteConfiguration(Session Configuration)
        => Write(IndexOffsets.SessionConfiguration, IndexGroups.Session, Configuration);


    #region Runtime

    /// <summary>
    /// Creates a new runtime environment from a given <paramref name="runtime"/>
    /// </summary>
    public async Task<RuntimeCreateResponse> CreateRuntimeAsync(Runtime runtime)
    => await ReadWritePayloadAsync<RuntimeCreateResponse>(
                IndexOffsets.RuntimeCreate,
                IndexGroups.Session,
                CreateIndication(runtime),
                1024);

    /// <summary>
    /// Creates a new runtime environment from a given <paramref name="runtime"/>
    /// </summary>
    public RuntimeCreateResponse CreateRuntime(Runtime runtime)
    => ReadWritePayload<RuntimeCreateResponse>(
               IndexOffsets.RuntimeCreate,
               IndexGroups.Session,
               CreateIndication(runtime),
               1024);

    /// <summary>
    /// Creates a new runtime environment on the SOLLAVEL system. 
    /// The runtime is established on the local system in which the SessionServer is running.
    /// </summary>
    /// <param name="rtBaseTime">Default RTTime is 1ms</param>
    public async Task<RuntimeCreateResponse> CreateInprocessRuntimeAsync(UInt32 rtBaseTime = 1)
    {
        if (rtBaseTime < 0)
            throw new ArgumentException("BaseTime should not be negative.", nameof(rtBaseTime));

        // The indication carries only the base time; the in-process flag is set on its runtime
        // afterwards.
        var indication = CreateIndication(rtBaseTime);
        RuntimeFlagHelper.SetFlag(indication.Runtime, RuntimeFlags.Inproc);
        return await ReadWritePayloadAsync<RuntimeCreateResponse>(
                    IndexOffsets.RuntimeCreate,
                    IndexGroups.Session,
                    indication,
                    1024);
    }

    /// <summary>
    /// Creates a new runtime environment on the SOLLAVEL system. 
    /// The runtime is established on the local system in which the SessionServer is running.
    /// </summary>
    /// <param name="rtBaseTime">Default RTTime is 1ms</param>
    public RuntimeCreateResponse CreateInprocessRuntime(UInt32 rtBaseTime = 1)
    {
        if (rtBaseTime < 0)
            throw new ArgumentException("BaseTime should not be negative.", nameof(rtBaseTime));

        var indication = CreateIndication(rtBaseTime);
        RuntimeFlagHelper.SetFlag(indication.Runtime, RuntimeFlags.Inproc);
        return ReadWritePayload<RuntimeCreateResponse>(
                IndexOffsets.RuntimeCreate,
                IndexGroups.Session,
                indication,
                1024);
    }

    /// <summary>
    /// Creates a new runtime environment on the SOLLAVEL system without the in-process flag.
    /// </summary>
    /// <param name="rtBaseTime">Default RTTime is 1ms</param>
    public async Task<RuntimeCreateResponse> CreateRemoteRuntimeAsync(UInt32 rtBaseTime = 1)
    {
        if (rtBaseTime < 0)
            throw new ArgumentException("BaseTime should not be negative.", nameof(rtBaseTime));

        // Unlike the in-process variant, no flag is set here, so the runtime keeps the flags of a
        // default Runtime.
        var indication = CreateIndication(rtBaseTime);
        return await ReadWritePayloadAsync<RuntimeCreateResponse>(
                    IndexOffsets.RuntimeCreate,
                    IndexGroups.Session,
                    indication,
                    1024);
    }

    /// <summary>
    /// Creates a new runtime environment on the SOLLAVEL system without the in-process flag.
    /// </summary>
    /// <param name="rtBaseTime">Default RTTime is 1ms</param>
    public RuntimeCreateResponse CreateRemoteRuntime(UInt32 rtBaseTime = 1)
    {
        if (rtBaseTime < 0)
            throw new ArgumentException("BaseTime should not be negative.", nameof(rtBaseTime));

        var indication = CreateIndication(rtBaseTime);
        return ReadWritePayload<RuntimeCreateResponse>(
                IndexOffsets.RuntimeCreate,
                IndexGroups.Session,
                indication,
                1024);
    }

    /// <summary>
    /// Deletes a runtime environment in the server, by given runtime ID.
    /// </summary>

    public async Task DeleteRuntimeAsync(uint runtimeID)
        => await WriteAsync((IndexOffsets)runtimeID, IndexGroups.RuntimeDelete, 0);
    /// <summary>
    /// Deletes a runtime environment in the server, by given runtime ID.
    /// </summary>

    public void DeleteRuntime(uint runtimeID)
        => Write((IndexOffsets)runtimeID, IndexGroups.RuntimeDelete, 0);

    #endregion Runtime

    #region Session Info

    /// <summary>
    /// Read information about this <see cref="SessionClient"/>
    /// </summary>
    /// <returns></returns>
    public async Task<SessionInfo> ReadSessionInfoAsync()
    => (await ReadPayloadAsync<SessionInfoResponse>(IndexOffsets.SessionInfo, IndexGroups.Session, 1024)).SessionInfo;

    /// <summary>
    /// Read information about this <see cref="SessionClient"/>
    /// </summary>
    /// <returns></returns>
    public SessionInfo ReadSessionInfo()
    => ReadPayload<SessionInfoResponse>(IndexOffsets.SessionInfo, IndexGroups.Session, 1024).SessionInfo;

    /// <summary>
    /// Get number of runtime environments in the client
    /// </summary>
    public async Task<uint> ReadRuntimeCountAsync()
    => await ReadUintAsync(IndexOffsets.RuntimeCount, IndexGroups.Session);

    /// <summary>
    /// Get number of runtime environments in the client
    /// </summary>
    public uint ReadRuntimeCount()
    => ReadUint(IndexOffsets.RuntimeCount, IndexGroups.Session);


    /// <summary>
    /// Gets store information.
    /// </summary>
    public async Task<DataInfoResponse> ReadStoreInfoAsync(UInt64 storeOffset)
        => await ReadPayloadAsync<DataInfoResponse>((IndexOffsets)storeOffset, IndexGroups.DataInfo, 1024);

    /// <summary>
    /// Gets store information.
    /// </summary>
    public DataInfoResponse ReadStoreInfo(UInt64 storeOffset)
        => ReadPayload<DataInfoResponse>((IndexOffsets)storeOffset, IndexGroups.DataInfo, 1024);

    /// <summary>
    /// Gets store properties.
    /// </summary>
    public async Task<DataPropertiesResponse> ReadStorePropertiesAsync(UInt64 storeOffset)
        => await ReadPayloadAsync<DataPropertiesResponse>((IndexOffsets)storeOffset, IndexGroups.DataProperty, 1024);

    /// <summary>
    /// Gets store properties.
    /// </summary>
    public DataPropertiesResponse ReadStoreProperties(UInt64 storeOffset)
        => ReadPayload<DataPropertiesResponse>((IndexOffsets)storeOffset, IndexGroups.DataProperty, 1024);


    /// <summary>
    ///  Sets store properties.
    /// </summary>
    /// <remarks>If the store is open the changed property is automatically replaced in the open file, if not and the file is deleted, the file is created again with the valid properties</remarks>
    public async Task WriteStorePropertiesAsync(UInt64 storeOffset, DataPropertiesIndication data)
        => await WriteAsync((IndexOffsets)storeOffset, IndexGroups.DataProperty, data);

    /// <summary>
    ///  Sets store properties.
    /// </summary>
    /// <remarks>If the store is open the changed property is automatically replaced in the open file, if not and the file is deleted, the file is created again with the valid properties</remarks>
    public void WriteStoreProperties(UInt64 storeOffset, DataPropertiesIndication data)
        => Write((IndexOffsets)storeOffset, IndexGroups.DataProperty, data);


    /// <summary>
    /// Closes a store, by id
    /// </summary>
    public async Task CloseStoreAsync(uint storeOffset)
        => await WriteAsync((IndexOffsets)storeOffset, IndexGroups.DataClose, 0);


    /// <summary>
    /// Closes a store, by id
    /// </summary>
    public void CloseStore(uint storeOffset)
        => Write((IndexOffsets)storeOffset, IndexGroups.DataClose, 0);



    /// <summary>
    /// Opens a new file store and associates it to a new store index group or replaces an existing store index group.
    /// </summary>
    /// <param name="indication">A indication with information about the store</param>
    /// <returns></returns>
    public async Task<DataOpenResponse> OpenFileStoreAsync(DataOpenFileIndication indication)
        => await ReadWritePayloadAsync<DataOpenFileResponse>(
                        IndexOffsets.DataOpenFile,
                        IndexGroups.Data,
                        indication,
                        1024);


    /// <summary>
    /// Opens a new file store and associates it to a new store index group or replaces an existing store index group.
    /// </summary>
    /// <param name="indication">A indication with information about the store</param>
    /// <returns></returns>
    public DataOpenResponse OpenFileStore(DataOpenFileIndication indication)
        => ReadWritePayload<DataOpenFileResponse>(
                IndexOffsets.DataOpenFile,
                IndexGroups.Data,
                indication,
                1024);


    /// <summary>
    /// Writes a data fram into a file store
    /// </summary>
    /// <param name="storeOffset">Store id</param>
    /// <param name="data">Data to be inserted</param>
    public async Task WriteToStoreAsync(uint storeOffset, Frame data)
        => await WriteAsync((IndexOffsets)storeOffset, IndexGroups.DataFrame, data);

    /// <summary>
    /// Writes a data fram into a file store
    /// </summary>
    /// <param name="storeOffset">Store id</param>
    /// <param name="data">Data to be inserted</param>
    public void WriteToStore(uint storeOffset, Frame data)
        => Write((IndexOffsets)storeOffset, IndexGroups.DataFrame, data);

    /// <summary>
    /// Opens a new memory store and associates it to a new store index group or replaces an existing store index group.
    /// </summary>
    /// <param name="indication">A indication with information about the store</param>
    /// <returns></returns>
    public async Task<DataOpenResponse> OpenMemoryStoreAsync(DataOpenMemoryIndication indication)
        => await ReadWritePayloadAsync<DataOpenMemResponse>(
                IndexOffsets.DataOpenMem,
                IndexGroups.Data,
                indication,
                1024);


    /// <summary>
    /// Opens a new memory store and associates it to a new store index group or replaces an existing store index group.
    /// </summary>
    /// <param name="indication">A indication with information about the store</param>
    /// <returns></returns>
    public DataOpenResponse OpenMemoryStore(DataOpenMemoryIndication indication)
        => ReadWritePayload<DataOpenMemResponse>(
                IndexOffsets.DataOpenMem,
                IndexGroups.Data,
                indication,
                1024);


    /// <summary>
    /// Opens a new svd store and associates it to a new store index group or replaces an existing store index group.
    /// </summary>
    /// <param name="indication">A indication with information about the store</param>
    /// <returns></returns>
    public async Task<DataOpenSvdResponse> OpenSvdStoreAsync(DataOpenSvdIndication indication)
        => await ReadWritePayloadAsync<DataOpenSvdResponse>(
                    IndexOffsets.DataOpenSvdx,
                    IndexGroups.Data,
                    indication,
                    1024);


    /// <summary>
    /// Opens a new svd store and associates it to a new store index group or replaces an existing store index group.
    /// </summary>
    /// <param name="indication">A indication with information about the store</param>
    /// <returns></returns>
    public DataOpenSvdResponse OpenSvdStore(DataOpenSvdIndication indication)
        => ReadWritePayload<DataOpenSvdResponse>(
                    IndexOffsets.DataOpenSvdx,
                    IndexGroups.Data,
                    indication,
                    1024);


    /// <summary>
    /// Synchronizes a file store
    /// </summary>
    /// <param name="storeOffset">Store id</param>
    /// <param name="level">Synchronisation value</param>
    /// <remarks>Since an open file (store) is always automatically synchronized when it is closed, this function is particularly suitable for the synchronization of a store used as circular buffer.</remarks>
    public void SyncStore(uint storeOffset, uint level)
        => Write((IndexOffsets)storeOffset, IndexGroups.DataSync, BitConverter.GetBytes(level));



    /// <summary>
    /// Synchronizes a file store
    /// </summary>
    /// <param name="storeOffset">Store id</param>
    /// <remarks>Since an open file (store) is always automatically synchronized when it is closed, this function is particularly suitable for the synchronization of a store used as circular buffer.</remarks>
    public void SyncStore(uint storeOffset)
        => Write((IndexOffsets)storeOffset, IndexGroups.DataSync, Array.Empty<byte>());


    /// <summary>
    /// Get store symbols
    /// </summary>
    public byte[] ReadStoreSymbols(uint storeId)
    {
        // The size is read first and then exactly that many bytes are requested. A size above
        // int.MaxValue becomes negative after the cast.
        uint sizeSymbols = ReadUint((IndexOffsets)storeId, IndexGroups.DataSymbolUploadSize);
        return ReadBytes((IndexOffsets)storeId, IndexGroups.DataSymbolUpload, (int)sizeSymbols);
    }

    /// <summary>
    /// Get store symbols asynchronously
    /// </summary>
    public async Task<byte[]> ReadStoreSymbolsAsync(uint storeId)
    {
        uint sizeSymbols = await ReadUintAsync((IndexOffsets)storeId, IndexGroups.DataSymbolUploadSize);
        return await ReadBytesAsync((IndexOffsets)storeId, IndexGroups.DataSymbolUpload, (int)sizeSymbols);
    }


    /// <summary>
    /// Get store blocked symbols
    /// </summary>
    public byte[] ReadStoreBlockedSymbols(uint storeId)
    {
        // This uses the same two-step read as ReadStoreSymbols, but with the blocked-symbol index
        // groups.
        uint sizeSymbols = ReadUint((IndexOffsets)storeId, IndexGroups.DataSymbolUploadBlockedSize);
        return ReadBytes((IndexOffsets)storeId, IndexGroups.DataSymbolUploadBlocked, (int)sizeSymbols);
    }

    /// <summary>
    /// Get store blocked symbols asynchronously
    /// </summary>
    public async Task<byte[]> ReadStoreBlockedSymbolsAsync(uint storeId)
    {
        uint sizeSymbols = await ReadUintAsync((IndexOffsets)storeId, IndexGroups.DataSymbolUploadBlockedSize);
        return await ReadBytesAsync((IndexOffsets)storeId, IndexGroups.DataSymbolUploadBlocked, (int)sizeSymbols);
    }

    #endregion store


    /// <summary>
    /// Open a new receive group, to read incoming stores
    /// </summary>
    public ReceiveGroup OpenSendGroup(uint storeOffset)
    {
        // The returned group gets the id from the response together with this client.
        return new(this.ReadWritePayload<SendGroupOpenResponse>((IndexOffsets)storeOffset, IndexGroups.SendGroupOpen, new ConnectIndication(),1024).Id, this);
    }



    #region Client info

    /// <summary>
    /// Refresh the connected clients async, it reads all clients and fill <see cref="ConnectedClients"/>
    /// </summary>
    public async override Task<List<ClientInfo>> RefreshConnectedClientsAsync()
    {
        try
        {
            // On failure the list is reset to an empty collection before rethrowing, so Clients
            // never reflects a stale refresh.
            ConnectedClients = await base.RefreshConnectedClientsAsync();
            return ConnectedClients;
        }
        catch
        {
            ConnectedClients = new PayloadCollection<ClientInfo>();
            throw;
        }
    }
    /// <summary>
    ///Refresh the connected clients async, it reads all clients and fill <see cref="ConnectedClients"/> and forward a new collection
    /// </summary>
    public override List<ClientInfo> RefreshConnectedClients()
    {
        try
        {
            ConnectedClients = base.RefreshConnectedClients();
            return ConnectedClients;
        }
        catch
        {
            ConnectedClients = new PayloadCollection<ClientInfo>();
            throw;
        }
    }


    /// <summary>
    /// Get information for all runtime environment of the client
    /// </summary>
    public List<RuntimeInfo> GetAllRuntimeInfos()
        => ReadPayload<RuntimeAllResponse>(IndexOffsets.RuntimeAll, IndexGroups.Session, 1024).RuntimeInfos;

    /// <summary>
    /// Get information for all runtime environment of the client
    /// </summary>
    public async Task<List<RuntimeInfo>> GetAllRuntimeInfosAsync()
        => (await ReadPayloadAsync<RuntimeAllResponse>(IndexOffsets.RuntimeAll, IndexGroups.Session, 1024)).RuntimeInfos;

    #endregion Client info

    /// <summary>
    /// Copy session log from a session information
    /// </summary>
    /// <param name="destination">destination path for log</param>
    /// <param name="info">the server info from <see cref="ReadSessionInfo"/>, if null, it is read in side the method</param>
    public void CopyLog(string destination, SessionInfo info = null!)
    {
        // When info is null it is read from the session, which costs an extra round trip.
        if (info is null) info = this.ReadSessionInfo();
        CopyLog(destination, info.WorkDir, info.Name);
    }

    /// <summary>
    /// Copy session log from a session information async
    /// </summary>
    /// <param name="destination">destination path for log</param>
    /// <param name="info">the server info from <see cref="ReadSessionInfoAsync"/>, if null, it is read in side the method</param>
    public async Task CopyLogAsync(string destination, SessionInfo info, CancellationToken token = default)
    {
        // null is accepted here even without a default value, and the session info is then read
        // before copying.
        if (info is null) info = await ReadSessionInfoAsync();
        await CopyLogAsync(destination, info.WorkDir, info.Name, token);
    }


    #region Overrides


    /// <summary>
    /// This method is called by <see cref="NodeClient.Connect"/> and allow to do stuff after connection
    /// </summary>
    protected override void OnConnected()
    {
        base.OnConnected();
        // BaseTime, ElementId and ElementName come from the session itself, so connecting requires
        // one successful session-info read.
        var info = ReadSessionInfo();
        this.BaseTime = info.BaseTime;
        ElementId = info.Id;
        ElementName = info.Name;

        // Handlers attached before this connection get their server notifications registered here.
        if (_RuntimeContentChanged is not null)
        {
            AddRuntimeAddDeleteNotification();
        }
    }

    /// <summary>
    /// This method is called by Dispose and allow to do stuff after element is disposed.
    /// </summary>
    protected override void OnDisconnect()
    {
        // Exceptions are swallowed so disposal continues. If removing the notifications throws,
        // base.OnDisconnect still runs.
        try
        {
            RemoveRuntimeAddDeleteNotification();
        }
        catch (Exception)
        {

        }
        base.OnDisconnect();
    }

    #endregion Overrides

    #region Destructor

    /// <summary>
    /// Finalizer/Destructor of SessionClient
    /// </summary>
    ~SessionClient()
    {
        // The finalizer passes false, following the standard dispose pattern, so that managed
        // resources are not touched.
        Dispose(false);
    }
    #endregion Destructor

}
