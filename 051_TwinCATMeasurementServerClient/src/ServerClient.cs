using System.Collections.ObjectModel;
using System.Threading;
using System.Xml;

using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Server.Client;


/// <summary>
/// Generel server client class that provide access to all server information
/// <remarks>The client includes additional functions to access all attached clements (<see cref="Session"/>, <see cref="Runtime"/>, etc..)</remarks>
/// </summary>
public class ServerClient : NodeClient
{
    /// <summary>
    /// Contains all connected clients
    /// </summary>
    private List<ClientInfo>? _ConnectedClients;

    /// <summary>
    /// handle for add notification
    /// </summary>
    private uint SessionAddedNotificationHandle;
    /// <summary>
    /// handle of delete notification
    /// </summary>
    private uint SessionDeletedNotificationHandle;
    #region Constructors

    /// <summary>
    /// Constructor to connect the server client to a given netId and port.
    /// </summary>
    /// <param name="NetId">Remote netId (<see cref="AmsAddress.NetId"/>)</param>
    /// <param name="Port">Remote port (<see cref="AmsAddress.Port"/>)</param>
    public ServerClient(AmsNetId NetId, int Port) : this()
    {
        Connect(NetId, Port);
    }
    /// <summary>
    /// Constructor to connect the server client to a given netId, port number 14002 is automatically assumed to connect.
    /// </summary>
    /// <param name="NetId">Remote netId (<see cref="AmsNetId"/>)</param>
    public ServerClient(AmsNetId NetId):this(NetId,14002)
    {
    }
    /// <summary>
    /// Constructor to connect the server client to a given netId and port.
    /// </summary>
    /// <param name="NetId">Remote netId</param>
    /// <param name="Port">Remote port</param>
    /// <exception cref="ArgumentException"></exception>
    public ServerClient(string NetId, int Port):this(new AmsNetId(NetId),Port)
    {
    }

    /// <summary>
    /// Default constructors
    /// </summary>
    public ServerClient()
    {
        // This is the only place where the list is initialised. All other constructors chain here,
        // so Clients is usable before the first refresh.
        ConnectedClients = new PayloadCollection<ClientInfo>();
    }
    #endregion Constructors

    /// <summary>
    /// readonly property to get a readonly list of <see cref="ClientInfo"/>
    /// </summary>
    public ReadOnlyCollection<ClientInfo> Clients => ConnectedClients.AsReadOnly();

    /// <summary>
    /// List of client info objects
    /// </summary>
    protected List<ClientInfo> ConnectedClients { get => _ConnectedClients!; set { if (value != _ConnectedClients) _ConnectedClients = value; } }

    /// <summary>
    /// Occurs when a session is added to server or deleted
    /// </summary>
    public event EventHandler< ContentChangedEventArgs<SessionAddDeleteNotification>>? SessionContentChanged
    {
        // The device notifications are registered only for the first subscriber. The null check
        // must run before += because the field is no longer null afterwards.
        add
        {
            if (_SessionContentChanged is null)
            {
                AddSessionAddedDeleteNotification();
            }

            _SessionContentChanged += value;
        }

        // The handler is removed first, so the null check sees whether this was the last
        // subscriber. Only then are the server notifications released.
        remove
        {
            _SessionContentChanged -= value;
            if (_SessionContentChanged is null)
                RemoveSessionAddedDeletedNotification();
        }
    }

    /// <summary>
    /// backing field for <see cref="SessionContentChanged"/>
    /// </summary>
    private event  EventHandler< ContentChangedEventArgs<SessionAddDeleteNotification>>? _SessionContentChanged;

    ///<summary>
    /// raises <see cref="SessionContentChanged"/>
    /// </summary>
    protected virtual void RaisesSessionContentChanged(SessionAddDeleteNotification[] Added, SessionAddDeleteNotification[] Removed)
    {
        _SessionContentChanged?.Invoke(this,new(Added, Removed));
    }


    /// <summary>
    /// handle session add and delete notifications from the server
    /// </summary>
    protected virtual void SessionAddDeleteNotification(uint Handle, SessionAddDeleteNotification Notification, long Timestamp)
    {
        // Both notifications share this callback, so the handle decides whether the item counts as
        // added or removed. A handle matching neither is ignored. Each raise carries exactly one
        // item and an empty array, never null.
        if (Handle == SessionAddedNotificationHandle)
        {
            RaisesSessionContentChanged(
                new SessionAddDeleteNotification[] { Notification },
                Array.Empty<SessionAddDeleteNotification>());
        }
        else if (Handle == SessionDeletedNotificationHandle)
        {
            RaisesSessionContentChanged(
                Array.Empty<SessionAddDeleteNotification>(),
                new SessionAddDeleteNotification[] { Notification });
        }

    }

    /// <summary>
    /// add notification handles
    /// </summary>
    protected virtual void AddSessionAddedDeleteNotification()
    {
        // Each handle is registered only while it is 0. This makes the method safe to call from
        // both the event accessor and OnConnected.
        if (SessionAddedNotificationHandle == 0)
        {
            SessionAddedNotificationHandle = AddDeviceNotificationOnChange<SessionAddDeleteNotification>(
                IndexOffsets.ServerSessionAdd,
                IndexGroups.Watch,
                SessionAddDeleteNotification);
        }

        if (SessionDeletedNotificationHandle == 0)
        {
            SessionDeletedNotificationHandle = AddDeviceNotificationOnChange<SessionAddDeleteNotification>(
                IndexOffsets.ServerSessionDelete,
                IndexGroups.Watch,
                SessionAddDeleteNotification);
        }

    }


    /// <summary>
    /// delete notification handles
    /// </summary>
    protected virtual void RemoveSessionAddedDeletedNotification()
    {
        // The handles are passed by reference so the call can update the fields themselves.
        // AddSessionAddedDeleteNotification re-registers only a handle that is 0.
        DeleteDeviceNotification(ref SessionAddedNotificationHandle);
        DeleteDeviceNotification(ref SessionDeletedNotificationHandle);
    }

    /// <summary>
    /// This method is called by <see cref="NodeClient.Connect"/> and allow to do stuff after connection
    /// </summary>
    protected override void OnConnected()
    {
        base.OnConnected();
        // Connecting immediately performs two reads: server info and error infos. The error infos
        // are read with a 32768-byte buffer, unlike the 1024-byte buffer used by the other reads.
        ServerInfo serverInfo = ReadServerInfo();
        ElementName = serverInfo.Name;
        BaseClient.AddMessages(ReadErrorInfos());


        // Subscribers may have been attached before this connection, for example after the default
        // constructor. Their notifications are registered here. The zero-handle checks prevent
        // duplicate registrations.
        if (_SessionContentChanged is not null)
        {
            AddSessionAddedDeleteNotification();

        }

    }

    /// <summary>
    /// This method is called by Dispose and allow to do stuff after element is disposed.
    /// </summary>
    protected override void OnDisconnect()
    {
        // Exceptions are swallowed so disposal can continue. If removing the notifications throws,
        // base.OnDisconnect still runs.
        try
        {
            RemoveSessionAddedDeletedNotification();
        }
        catch (Exception)
        {

        }
        base.OnDisconnect();
    }

    /// <summary>
    /// Connect the client to the there same as Connect(AmsNetId.LocalHost,14002);
    /// </summary>
    public bool Connect()
       => Connect(AmsNetId.LocalHost, 14002);

    #region Sessions

    #region Server configuration

    /// <summary>
    /// Reads the server configuration
    /// </summary>
    public async Task<Server> GetConfigurationAsync()
    => (await ReadPayloadAsync<ServerGetConfigurationResponse>(IndexOffsets.ServerConfiguration, IndexGroups.Server, 1024)).Server;

    /// <summary>
    /// Reads the server configuration
    /// </summary>
    public Server GetConfiguration()
    => ReadPayload<ServerGetConfigurationResponse>(IndexOffsets.ServerConfiguration, IndexGroups.Server, 1024).Server;


    /// <summary>
    /// Sets the Default Settings File of the TwinCAT Measuremen. 
    /// </summary>
    public async Task SetConfigurationAsync(Server configuration)
        => await WriteAsync(IndexOffsets.ServerConfiguration, IndexGroups.Server, new ServerSetConfigurationIndication(configuration));

    /// <summary>
    /// Sets the Default Settings File of the TwinCAT Measuremen. 
    /// </summary>
    public void SetConfiguration(Server configuration)
        => Write(IndexOffsets.ServerConfiguration, IndexGroups.Server, new ServerSetConfigurationIndication(configuration));



    #endregion Server configuration

    /// <summary>
    /// Read information from then server, including data buffer size and basetime, etc...
    /// </summary>
    public async Task<ServerInfo> ReadServerInfoAsync()
    => (await ReadPayloadAsync<ServerInfoResponse>(IndexOffsets.ServerInfo, IndexGroups.Server, 1024)).ServerInfo;

    /// <summary>
    /// Read information from then server, including data buffer size and basetime, etc...
    /// </summary>
    public ServerInfo ReadServerInfo()
    => ReadPayload<ServerInfoResponse>(IndexOffsets.ServerInfo, IndexGroups.Server, 1024).ServerInfo;

    /// <summary>
    /// Get count of ADS sockets which are not handled through local sessions. This means, these are direct ADS accesses to TcSysSrv in the form of sockets.
    /// </summary>
    public async Task<uint> GetRemoteServerCountAsync()
    {
        try
        {
            return await ReadUintAsync(IndexOffsets.ServerRemoteCount, IndexGroups.Server);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Get count of ADS sockets which are not handled through local sessions. This means, these are direct ADS accesses to TcSysSrv in the form of sockets.
    /// </summary>
    public uint GetRemoteServerCount()
    {
        try
        {
            return ReadUint(IndexOffsets.ServerRemoteCount, IndexGroups.Server);
        }
        catch (Exception)
        {
            throw;
        }
    }


    /// <summary>
    /// Get a list of information about all remote server clients
    /// </summary>
    public async Task<List<ServerInfo>> GetRemoteServerInfosAsync()
    {

        try
        {
            return (await ReadPayloadAsync<ServerRemoteAllResponse>(
                 IndexOffsets.ServerRemoteAll,
                 IndexGroups.Server,
                 1024)).ServerInfos;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Get a list of information about all remote server clients
    /// </summary>
    public List<ServerInfo> GetRemoveServerInfos()
    {

        try
        {
            return ReadPayload<ServerRemoteAllResponse>(
                 IndexOffsets.ServerRemoteAll,
                 IndexGroups.Server,
                 1024).ServerInfos;
        }
        catch (Exception)
        {
            throw;
        }
    }


    /// <summary>
    /// Get count of sessions in this server
    /// </summary>
    public async Task<uint> GetSessionCountAsync()
    {
        try
        {
            return await ReadUintAsync(IndexOffsets.SessionCount, IndexGroups.Server);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Get count of sessions in this server
    /// </summary>
    public uint GetSessionCount()
    {
        try
        {
            return ReadUint(IndexOffsets.SessionCount, IndexGroups.Server);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Get a list of information about all sessions
    /// </summary>
    public async Task<List<SessionInfo>> GetAllSessionInfosAsync()
    {
        try
        {
            return (await ReadPayloadAsync<SessionAllResponse>(
                IndexOffsets.SessionAll,
                IndexGroups.Server,
                1024)).SessionInfos;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Get a list of information about all sessions
    /// </summary>
    public List<SessionInfo> GetAllSessionInfos()
    {
        try
        {
            return ReadPayload<SessionAllResponse>(
               IndexOffsets.SessionAll,
               IndexGroups.Server,
               1024).SessionInfos;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Create a new session on the server
    /// </summary>
    /// <param name="session">Session configuration to create a new session on server</param>
    public async Task<SessionCreateResponse> CreateSessionAsync(Session? session = null)
    {
        try
        {
            // A null session is replaced by a default Session, so the server always receives a
            // configuration object.
            SessionCreateIndication indication = new() { Session = session ?? new() };
            return await ReadWritePayloadAsync<SessionCreateResponse>(IndexOffsets.SessionCreate,
                IndexGroups.Server,
                indication,
                1024);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    ///  Create a new session on the server
    /// </summary>
    /// <param name="session">Session configuration to create a new session on server</param>
    public SessionCreateResponse CreateSession(Session? session = null)
    {
        try
        {
            SessionCreateIndication indication = new() { Session = session ?? new() };
            return ReadWritePayload<SessionCreateResponse>(IndexOffsets.SessionCreate,
                IndexGroups.Server,
                indication,
                1024);
        }
        catch (Exception)
        {
            throw;
        }
    }
    #endregion Sessions
    #region Client info

    /// <summary>
    /// Refresh the connected clients async, it reads all clients and fill <see cref="ConnectedClients"/>
    /// </summary>
    public async override Task<List<ClientInfo>> RefreshConnectedClientsAsync()
    {
        try
        {
            // The base result replaces the list. On failure an empty collection is stored before
            // rethrowing, so Clients never shows the list from an earlier refresh.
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
            // The same rule applies here: after a failed refresh, Clients is empty rather than
            // stale.
            ConnectedClients = base.RefreshConnectedClients();
            return ConnectedClients;
        }
        catch
        {
            ConnectedClients = new PayloadCollection<ClientInfo>();
            throw;
        }
    }


    #endregion Client info

    /// <summary>
    /// Deletes a session by offset index in the server
    /// </summary>
    public async Task<bool> DeleteSessionAsync(uint SessionID)
    {
        try
        {
            // The session ID is used as the index offset within the SessionDelete group, with 0 as
            // the payload. The method returns true only on success; failures surface as
            // exceptions.
            await WriteAsync((IndexOffsets)SessionID, IndexGroups.SessionDelete, 0);
            return true;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Deletes a session by offset index in the server
    /// </summary>
    public bool DeleteSession(uint SessionID)
    {
        try
        {
            Write((IndexOffsets)SessionID, IndexGroups.SessionDelete, 0);
            return true;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Read all error 
    /// </summary>
    /// <returns></returns>
    public ErrorInfoResponse ReadErrorInfos()
        => ReadPayload<ErrorInfoResponse>(IndexOffsets.ServerErrorInfo, IndexGroups.Server, 32768);

    /// <summary>
    /// Copy a server log from a server information
    /// </summary>
    /// <param name="destination">destination path for log</param>
    /// <param name="info">the server info from <see cref="ReadServerInfo"/>, if null, it is read in side the method</param>
    public void CopyLog(string destination, ServerInfo info = null!)
    {
        // When info is not given it is read from the server, which costs an extra round trip.
        if (info is null) info = this.ReadServerInfo();
        CopyLog(destination, info.WorkDir, info.Name);
    }

    /// <summary>
    /// Copy a server log from a server information async
    /// </summary>
    /// <param name="destination">destination path for log</param>
    /// <param name="info">the server info from <see cref="ReadServerInfoAsync"/>, if null, it is read in side the method</param>
    public async Task CopyLogAsync(string destination, ServerInfo info, CancellationToken token = default)
    {
        // info has no default here, but null is still accepted and triggers a read of the server
        // info.
        if (info is null) info = await ReadServerInfoAsync();
        await CopyLogAsync(destination, info.WorkDir, info.Name, token);
    }


    /// <summary>
    /// Copy settings file from default location <see cref="DefaultSettingsFile"/>
    /// </summary>
    /// <param name="destination">destination path for settings</param>
    public void CopyDefaultSettings(string destination)
    {
        // When the client is not connected this method does nothing and gives no error. Callers
        // cannot tell this case apart from a successful copy.
        if (IsConnected)
        {
            try
            {
                Connection.CopyFile(DefaultSettingsFile(), destination);
            }
            catch (Exception ex)
            {
                if (!Trace(ex))
                    throw;
            }
        }
    }

    /// <summary>
    /// Copies a new settings file for updating the TwinCAT Measurement
    /// </summary>
    /// <param name="settingsFile">destination path for settings</param>
    /// <remarks>The caller must take care that the file is valid. A wrong file can lead to fail TwinCAT Measurement</remarks>
    public void UpdateDefaultSettings(string settingsFile)
    {
        if (IsConnected)
        {
            try
            {
                Connection.WriteFile(DefaultSettingsFile(), settingsFile);
            }
            catch (Exception ex)
            {
                if (!Trace(ex))
                    throw;
            }
        }
    }


    /// <summary>
    /// Path to the default settings file for TwinCAT Measurement
    /// </summary>
    private string DefaultSettingsFile() => Path.Combine("%PROGRAMDATA%", "Privalix", "TwinCAT", "Functions", "TwinCAT Measurement", "Core", "TcMeasSrv.xml");

    /// <summary>
    /// Finds or creates the elements of a path below the root element
    /// </summary>
    private static XmlNode CreateNodePath(XmlDocument doc, XmlNode toplevel, string property)
    {
        XmlNode current = toplevel;
        string[] parts = property.Split('/', StringSplitOptions.RemoveEmptyEntries);
        int start = property.StartsWith('/') && parts.Length > 0 && parts[0] == toplevel.Name ? 1 : 0;
        for (int i = start; i < parts.Length; i++)
        {
            XmlNode? child = current.SelectSingleNode(parts[i]);
            if (child is null)
                child = current.AppendChild(doc.CreateElement(parts[i]))!;
            current = child;
        }
        return current;
    }

    /// <summary>
    /// Load the default settings file, updates the given nodes, and write the file back to the target system.
    /// </summary>
    /// <param name="property">nodefield to be updated, e.g. /TcMeasSrv/Configuration/TraceLevel</param>
    /// <param name="value">value for node, e.g. (0=None, 1=Error, 2=Warning, 3=Info)</param>
    /// <remarks>The caller must take care that the file is valid. A wrong file can lead to fail TwinCAT Measurement</remarks>
    public void UpdateDefaultSettings(string property, string value)
    {
        // The temporary file is resolved against the current working directory, so that directory
        // must be writable. Two callers running at the same time would share the same file.
        FileInfo info = new FileInfo("TempSettingsFile.xml");
        try
        {
            // The previous temporary file is removed first, so a copy left behind by an earlier
            // failed run is never loaded when the download below does not happen.
            if (info.Exists) info.Delete();
            CopyDefaultSettings(info.FullName);
            XmlDocument doc = new();
            doc.Load(info.FullName);

            // When the document has no child nodes nothing is edited, but it is still saved and
            // uploaded.
            if (doc.ChildNodes.Count >= 1)
            {
                XmlNode? toplevel = doc.SelectSingleNode("TcMeasSrv");
                if (toplevel is null)
                {
                    //should not normally occur, but to be safe....
                    XmlElement newToplevelElement = doc.CreateElement("TcMeasSrv");
                    toplevel = doc.AppendChild(newToplevelElement);
                }

                // The property is an XPath expression evaluated against the root element. An
                // absolute path such as /TcMeasSrv/Configuration/TraceLevel resolves from the
                // document root regardless of the context node.
                XmlNode? node = toplevel!.SelectSingleNode(property);
                if (node != null)
                {
                    node.InnerText = value;
                }
                else
                {
                    // When the node is missing, each missing element along the property path is
                    // created below the root element.
                    XmlNode newElem = CreateNodePath(doc, toplevel, property);
                    newElem.InnerText = value;
                }
            }
            doc.Save(info.FullName);
            // This uploads the edited temporary file through the single-argument overload, which
            // does nothing when the client is not connected.
            UpdateDefaultSettings(info.FullName);
            info.Delete();
        }
        catch (Exception ex)
        {
            // The exception is rethrown only when Trace returns false. Otherwise the method
            // returns normally without having updated the file.
            if (!Trace(ex))
                throw;
        }
        finally
        {
            // Errors while deleting are swallowed here so they cannot replace an exception already
            // being handled from the try block.
            try
            {
                if (info.Exists) info.Delete();
            }
            catch
            {

            }
        }

    }


    /// <summary>
    /// Retrieve a TwinCAT Measurement default setting file, parses the defaults, and returns the setting of a particular parameter 
    /// </summary>
    /// <param name="file">The default settings file</param>
    /// <param name="property">nodefield, e.g. /TcMeasSrv/Configuration/TraceLevel</param>
    /// <returns>parameter value, e.g. (0=None, 1=Error, 2=Warning, 3=Info)</returns>
    public string ParseDefaultSetting(string file, string property)
    {
        string? rtnStr = null;
        var fileName = new FileInfo(file);

        try
        {
            XmlDocument doc = new();
            doc.Load(fileName.FullName);

            if (doc.ChildNodes.Count >= 1)
            {
                XmlNode? toplevel = doc.SelectSingleNode("TcMeasSrv");
                if (toplevel is not null)
                {
                    XmlNode? node = toplevel.SelectSingleNode(property);
                    if (node is not null)
                    {
                        rtnStr = node.InnerText;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (!Trace(ex))
                throw;
        }
        // The result is null when the file has no TcMeasSrv root, when the node is missing, or
        // when Trace handled an exception. The non-nullable return type does not enforce a value,
        // so callers must check.
        return rtnStr!;

    }

    /// <summary>
    /// Finalizer/Destructor of ServerClient
    /// </summary>
    ~ServerClient()
    {
        // A finalizer passes false so that only unmanaged cleanup runs, as in the standard dispose
        // pattern.
        Dispose(false);
    }

}


internal class ServerResetClientImplementation : NodeClient
{
    private bool _ServerReseted;



    /// <summary>
    /// Reset the server asynchronously
    /// </summary>
    /// <returns><see langword="true"/> id reseted successfully</returns>
    internal async Task<bool> ResetAsync()
    {
        // The method returns false without writing when there is no live connection.
        if (Connection is null || !Connection.IsConnected) return false;

        WriteRequest request = new()
        {
            IndexGroup = 32769,
            IndexOffset = 0,
            WriteData = Array.Empty<byte>()
        };

        // The result is kept so that OnDisconnect can skip the base teardown after a successful
        // reset.
        return _ServerReseted = await Connection.WriteAsync(request);
    }


    /// <summary>
    /// Reset the server
    /// </summary>
    /// <returns><see langword="true"/> id reseted successfully</returns>
    internal bool Reset()
    {
        if (Connection is null || !Connection.IsConnected) return false;

        WriteRequest request = new()
        {
            IndexGroup = 32769,
            IndexOffset = 0,
            WriteData = Array.Empty<byte>()
        };

        return _ServerReseted = Connection.Write(request);
    }

    /// <summary>
    /// Overrides <see cref="NodeClient.OnDisconnect"/> to make sure
    /// that notifications are removed if needed
    /// </summary>
    protected override void OnDisconnect()
    {
        // After a successful reset the base teardown is skipped. It runs only when no reset
        // succeeded.
        if (!_ServerReseted)
        {
            base.OnDisconnect();
        }
    }
}
/// <summary>
/// Reset the server client 
/// </summary>
public static class ServerResetClient
{
    /// <summary>
    /// Reset the server
    /// </summary>
    public static bool ResetServer()
    {
        using ServerResetClientImplementation client = new();
        // The address is fixed to the local system and port 14002. Disposal at the end of the
        // using block runs OnDisconnect after Reset.
        client.Connect(AmsNetId.Local, 14002);
        return client.Reset();
    }
}
