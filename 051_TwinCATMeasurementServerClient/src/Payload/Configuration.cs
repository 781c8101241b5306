using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Transport over which a server, session or runtime is reached.
/// </summary>
public enum ProtocolTypes : uint
{
    None = 0,
    Ams = 1,
    Mqtt = 2,
    Http = 3,
    /// <summary>AMS with the address taken from <see cref="Ams.Address"/> (a fixed port).</summary>
    TMP_AMS = 4,
}

/// <summary>
/// AMS settings of a server node; an empty address lets the server choose the port.
/// </summary>
public class Ams : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint QueueSize { get; set; } = 80;

    [PropertyOrder(3)]
    public uint BufferSize { get; set; } = 4096;

    /// <summary>"netid:port", e.g. "127.0.0.1.1.1:35200".</summary>
    [PropertyOrder(4)]
    public string Address { get; set; } = string.Empty;

    [PropertyOrder(5)]
    public string PortName { get; set; } = string.Empty;
}

/// <summary>
/// Options of a TLS connection.
/// </summary>
[Flags]
public enum TlsFlags : uint
{
    None = 0,
    /// <summary>The peer's certificate is verified against the CA file.</summary>
    PeerVerificationActive = 0x01,
}

/// <summary>
/// TLS files of an MQTT connection.
/// </summary>
public class TlsConfig : PayloadContent
{
    [PropertyOrder(1)]
    public string CaFile { get; set; } = string.Empty;

    [PropertyOrder(2)]
    public string CertFile { get; set; } = string.Empty;

    [PropertyOrder(3)]
    public string KeyFile { get; set; } = string.Empty;

    [PropertyOrder(4)]
    public string KeyPwd { get; set; } = string.Empty;

    [PropertyOrder(5)]
    public TlsFlags TlsFlags { get; set; }
}

/// <summary>
/// MQTT broker connection of a server node, handler or logger.
/// </summary>
public class Mqtt : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public string Host { get; set; } = string.Empty;

    [PropertyOrder(3)]
    public uint TcpPort { get; set; } = 1883;

    [PropertyOrder(4)]
    public string ClientId { get; set; } = string.Empty;

    [PropertyOrder(5)]
    public string UserName { get; set; } = string.Empty;

    [PropertyOrder(6)]
    public string UserPwd { get; set; } = string.Empty;

    [PropertyOrder(7)]
    public string Topic { get; set; } = string.Empty;

    [PropertyOrder(8)]
    public uint QueueSize { get; set; }

    [PropertyOrder(9)]
    public uint KeepAlive { get; set; }

    [PropertyOrder(10)]
    public TlsConfig? Tls { get; set; }
}

/// <summary>
/// HTTP settings of a server node.
/// </summary>
public class Http : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public string Address { get; set; } = string.Empty;
}

/// <summary>
/// OPC UA server connection of a handler or logger.
/// </summary>
public class OpcUa : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public string EndPoint { get; set; } = string.Empty;

    [PropertyOrder(3)]
    public string UserName { get; set; } = string.Empty;

    [PropertyOrder(4)]
    public string UserPwd { get; set; } = string.Empty;
}

/// <summary>
/// Configuration of the measurement server (the file the core is started with).
/// </summary>
public class Server : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint BaseTime { get; set; }

    [PropertyOrder(3)]
    public ProtocolTypes Protocol { get; set; }

    [PropertyOrder(4)]
    public string Name { get; set; } = string.Empty;

    [PropertyOrder(5)]
    public string WorkDir { get; set; } = string.Empty;

    [PropertyOrder(6)]
    public Ams? Ams { get; set; } = new Ams();

    [PropertyOrder(7)]
    public Mqtt? Mqtt { get; set; }

    [PropertyOrder(8)]
    public Http? Http { get; set; }

    [PropertyOrder(9)]
    public PayloadCollection<Property> Properties { get; set; } = new PayloadCollection<Property>();
}

/// <summary>
/// Configuration of a session of the server.
/// </summary>
public class Session : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint CommTimeout { get; set; }

    [PropertyOrder(3)]
    public ProtocolTypes Protocol { get; set; } = ProtocolTypes.Ams;

    [PropertyOrder(4)]
    public string Name { get; set; } = string.Empty;

    [PropertyOrder(5)]
    public string WorkDir { get; set; } = string.Empty;

    [PropertyOrder(6)]
    public Ams? Ams { get; set; } = new Ams();

    [PropertyOrder(7)]
    public PayloadCollection<Property> Properties { get; set; } = new PayloadCollection<Property>();
}

/// <summary>
/// Flags of a runtime.
/// </summary>
[Flags]
public enum RuntimeFlags : uint
{
    None = 0,
    /// <summary>The runtime runs inside the session server process.</summary>
    Inproc = 0x01,
    Inprocess = Inproc,
}

/// <summary>
/// Configuration of a runtime (the environment that holds the kernel objects).
/// </summary>
public class Runtime : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    /// <summary>Base time in ms.</summary>
    [PropertyOrder(2)]
    public uint RtBaseTime { get; set; } = 1;

    [PropertyOrder(3)]
    public long RtMemory { get; set; }

    [PropertyOrder(4)]
    public long OsMemory { get; set; }

    [PropertyOrder(5)]
    public uint LicenseModel { get; set; }

    [PropertyOrder(6)]
    public ProtocolTypes Protocol { get; set; } = ProtocolTypes.Ams;

    [PropertyOrder(7)]
    public string Name { get; set; } = string.Empty;

    [PropertyOrder(8)]
    public string WorkDir { get; set; } = string.Empty;

    [PropertyOrder(9)]
    public string Repository { get; set; } = string.Empty;

    [PropertyOrder(10)]
    public Ams Ams { get; set; } = new Ams();

    [PropertyOrder(11)]
    public Mqtt? Mqtt { get; set; }

    [PropertyOrder(12)]
    public Http? Http { get; set; }

    [PropertyOrder(13)]
    public PayloadCollection<Property> Properties { get; set; } = new PayloadCollection<Property>();
}

/// <summary>
/// Sets and clears <see cref="RuntimeFlags"/> of a <see cref="Runtime"/>.
/// </summary>
public static class RuntimeFlagHelper
{
    public static void SetFlag(this Runtime runtime, RuntimeFlags flag) => runtime.Flags |= (uint)flag;
}
