using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Sent by a client when it connects to a node: its name, protocol version and serialization format.
/// The node answers with a <see cref="ConnectResponse"/>.
/// </summary>
[XmlType("ConnectInd")]
[JsonObject("ConnectInd")]
public class ConnectIndication : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint Format { get; set; }

    [PropertyOrder(3)]
    public AdsVersion Version { get; set; } = new AdsVersion();

    [PropertyOrder(4)]
    public uint WdCycleTime { get; set; }

    [PropertyOrder(5)]
    public string Name { get; set; } = string.Empty;
}

[XmlType("ConnectRes")]
[JsonObject("ConnectRes")]
public class ConnectResponse : PayloadContent
{
    [PropertyOrder(1)]
    public uint Id { get; set; }

    [PropertyOrder(2)]
    public AdsVersion Version { get; set; } = new AdsVersion();
}

/// <summary>
/// A log line of a node (<see cref="IndexOffsets.NodeLog"/>).
/// </summary>
public class LogNotification : PayloadContent
{
    [PropertyOrder(1)]
    public uint Severity { get; set; }

    [PropertyOrder(2)]
    public string Message { get; set; } = string.Empty;
}

[XmlType("ClientAllRes")]
[JsonObject("ClientAllRes")]
public class ClientAllResponse : PayloadContent
{
    [PropertyOrder(1)]
    public PayloadCollection<ClientInfo> ClientInfos { get; set; } = new PayloadCollection<ClientInfo>();
}

/// <summary>
/// The error codes of the server and their messages.
/// </summary>
[XmlType("ErrorInfoRes")]
[JsonObject("ErrorInfoRes")]
public class ErrorInfoResponse : PayloadContent
{
    [PropertyOrder(1)]
    public PayloadCollection<ErrorCodeInfo> ErrorCodes { get; set; } = new PayloadCollection<ErrorCodeInfo>();
}

[XmlType("SrvGetCfgRes")]
[JsonObject("SrvGetCfgRes")]
public class ServerGetConfigurationResponse : PayloadContent
{
    [PropertyOrder(1)]
    public Server Server { get; set; } = new Server();
}

[XmlType("SrvInfoRes")]
[JsonObject("SrvInfoRes")]
public class ServerInfoResponse : PayloadContent
{
    [PropertyOrder(1)]
    public ServerInfo ServerInfo { get; set; } = new ServerInfo();
}

[XmlType("SrvRemoteAllRes")]
[JsonObject("SrvRemoteAllRes")]
public class ServerRemoteAllResponse : PayloadContent
{
    [PropertyOrder(1)]
    public PayloadCollection<ServerInfo> ServerInfos { get; set; } = new PayloadCollection<ServerInfo>();
}

[XmlType("SsnAllRes")]
[JsonObject("SsnAllRes")]
public class SessionAllResponse : PayloadContent
{
    [PropertyOrder(1)]
    public PayloadCollection<SessionInfo> SessionInfos { get; set; } = new PayloadCollection<SessionInfo>();
}

/// <summary>
/// Id and AMS address of a created session.
/// </summary>
[XmlType("SsnCreateRes")]
[JsonObject("SsnCreateRes")]
public class SessionCreateResponse : PayloadContent
{
    [PropertyOrder(1)]
    public uint Id { get; set; }

    [PropertyOrder(2)]
    public AdsAmsAddr Addr { get; set; } = new AdsAmsAddr();
}

[XmlType("SsnGetCfgRes")]
[JsonObject("SsnGetCfgRes")]
public class SessionGetConfigResponse : PayloadContent
{
    [PropertyOrder(1)]
    public Session Session { get; set; } = new Session();
}

[XmlType("SsnInfoRes")]
[JsonObject("SsnInfoRes")]
public class SessionInfoResponse : PayloadContent
{
    [PropertyOrder(1)]
    public SessionInfo SessionInfo { get; set; } = new SessionInfo();
}

/// <summary>
/// A session that was added to or deleted from the server.
/// </summary>
public class SessionAddDeleteNotification : PayloadContent
{
    [PropertyOrder(1)]
    public uint Id { get; set; }

    [PropertyOrder(2)]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Id, net id and AMS port of a created runtime.
/// </summary>
[XmlType("RntCreateRes")]
[JsonObject("RntCreateRes")]
public class RuntimeCreateResponse : PayloadContent
{
    [PropertyOrder(1)]
    public uint Id { get; set; }

    [PropertyOrder(2)]
    public string NetId { get; set; } = string.Empty;

    [PropertyOrder(3)]
    public ushort Port { get; set; }
}

[XmlType("RntAllRes")]
[JsonObject("RntAllRes")]
public class RuntimeAllResponse : PayloadContent
{
    [PropertyOrder(1)]
    public PayloadCollection<RuntimeInfo> RuntimeInfos { get; set; } = new PayloadCollection<RuntimeInfo>();
}

/// <summary>
/// A runtime that was added to or deleted from a session.
/// </summary>
public class RuntimeAddDeleteNotification : PayloadContent
{
    [PropertyOrder(1)]
    public uint Id { get; set; }

    [PropertyOrder(2)]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Index of an opened store.
/// </summary>
[XmlType("DataOpenRes")]
[JsonObject("DataOpenRes")]
public class DataOpenResponse : PayloadContent
{
    [PropertyOrder(1)]
    public uint Id { get; set; }
}

[XmlType("DataOpenFileRes")]
[JsonObject("DataOpenFileRes")]
public class DataOpenFileResponse : DataOpenResponse
{
}

[XmlType("DataOpenMemRes")]
[JsonObject("DataOpenMemRes")]
public class DataOpenMemResponse : DataOpenResponse
{
}

[XmlType("DataOpenSvdRes")]
[JsonObject("DataOpenSvdRes")]
public class DataOpenSvdResponse : DataOpenResponse
{
}

[XmlType("DataInfoRes")]
[JsonObject("DataInfoRes")]
public class DataInfoResponse : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public PayloadCollection<DataLevelInfo> Levels { get; set; } = new PayloadCollection<DataLevelInfo>();
}

[XmlType("DataPropsGetSetRes")]
[JsonObject("DataPropsGetSetRes")]
public class DataPropertiesResponse : PayloadContent
{
    [PropertyOrder(1)]
    public PayloadCollection<Property> Properties { get; set; } = new PayloadCollection<Property>();
}

/// <summary>
/// Id of an opened send group.
/// </summary>
[XmlType("SendGroupOpenRes")]
[JsonObject("SendGroupOpenRes")]
public class SendGroupOpenResponse : PayloadContent
{
    [PropertyOrder(1)]
    public uint Id { get; set; }
}

/// <summary>
/// Base of the queries a send group answers with frames.
/// </summary>
public abstract class DataQuery : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public long FirstIndex { get; set; }

    [PropertyOrder(3)]
    public long LastIndex { get; set; }

    [PropertyOrder(4)]
    public long StepSize { get; set; }

    [PropertyOrder(5)]
    public long SamplesPerFrame { get; set; }
}

/// <summary>
/// Query of the samples of a store.
/// </summary>
public class StoreDataQuery : DataQuery
{
}

/// <summary>
/// Query of the samples of data symbols, with frame symbols marking the active frames.
/// </summary>
public class FeatureDataQuery : DataQuery
{
    [PropertyOrder(6)]
    public PayloadCollection<FeatureSymbol> DataSymbols { get; set; } = new PayloadCollection<FeatureSymbol>();

    [PropertyOrder(7)]
    public PayloadCollection<FeatureSymbol> FrameSymbols { get; set; } = new PayloadCollection<FeatureSymbol>();
}

/// <summary>
/// Status of a pipeline, sent on <see cref="IndexOffsets.PipelineStatus"/>.
/// </summary>
public class PipelineStatusNotification : PayloadContent
{
    [PropertyOrder(1)]
    public uint Status { get; set; }
}

public class PipelineStatusChangedEventArgs : EventArgs
{
    public PipelineStatusChangedEventArgs(uint status) => Status = status;

    public uint Status { get; }
}

/// <summary>
/// Text answer of a module callback.
/// </summary>
public class InvokeCallbackResponse : PayloadContent
{
    [PropertyOrder(1)]
    public string CallbackRes { get; set; } = string.Empty;
}

/// <summary>
/// Binary answer of a module callback.
/// </summary>
public class InvokeBinaryCallbackResponse : PayloadContent
{
    [PropertyOrder(1)]
    public byte[] CallbackRes { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// The callbacks a module offers, as JSON.
/// </summary>
public class GetCallbacksResponse : PayloadContent
{
    [PropertyOrder(1)]
    public string Callbacks { get; set; } = string.Empty;
}
