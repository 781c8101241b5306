using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Version of a protocol, a client or a file format (version.revision.build); parsed from and printed as "1.2.3".
/// </summary>
public class AdsVersion : PayloadContent, IComparable<AdsVersion>
{
    [PropertyOrder(1)]
    public byte Version { get; set; }

    [PropertyOrder(2)]
    public byte Revision { get; set; }

    [PropertyOrder(3)]
    public ushort Build { get; set; }

    public AdsVersion()
    {
    }

    public AdsVersion(int version, int revision, int build)
    {
        Version = (byte)version;
        Revision = (byte)revision;
        Build = (ushort)build;
    }

    /// <summary>
    /// Parses "version[.revision[.build]]"; missing parts are 0.
    /// </summary>
    public AdsVersion(string version)
    {
        var parts = (version ?? string.Empty).Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 0) Version = byte.Parse(parts[0]);
        if (parts.Length > 1) Revision = byte.Parse(parts[1]);
        if (parts.Length > 2) Build = ushort.Parse(parts[2]);
    }

    public int CompareTo(AdsVersion? other)
        => other is null ? 1 : ((Version << 24) | (Revision << 16) | Build).CompareTo((other.Version << 24) | (other.Revision << 16) | other.Build);

    public static bool operator <(AdsVersion a, AdsVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AdsVersion a, AdsVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(AdsVersion a, AdsVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(AdsVersion a, AdsVersion b) => a.CompareTo(b) >= 0;

    public override string ToString() => $"{Version}.{Revision}.{Build}";
}

/// <summary>
/// AMS address (net id and port) of a server node.
/// </summary>
public class AdsAmsAddr : PayloadContent
{
    [PropertyOrder(1)]
    [XmlIgnore]
    [JsonIgnore]
    public AmsNetId NetId { get; set; } = AmsNetId.Empty;

    [BinIgnore]
    [XmlElement("NetId")]
    [JsonProperty("NetId")]
    public string NetIdString
    {
        get => NetId?.ToString() ?? string.Empty;
        set => NetId = string.IsNullOrEmpty(value) ? AmsNetId.Empty : new AmsNetId(value);
    }

    [PropertyOrder(2)]
    public ushort Port { get; set; }

    public AdsAmsAddr()
    {
    }

    public AdsAmsAddr(AmsNetId netId, ushort port)
    {
        NetId = netId;
        Port = port;
    }

    public AdsAmsAddr(string netId, ushort port) : this(new AmsNetId(netId), port)
    {
    }

    public override string ToString() => $"{NetIdString}:{Port}";
}

/// <summary>
/// Named setting of a payload.
/// </summary>
public class Property : PayloadContent
{
    [PropertyOrder(1)]
    public string Name { get; set; } = string.Empty;

    [PropertyOrder(2)]
    public string Value { get; set; } = string.Empty;

    public Property()
    {
    }

    public Property(string name, string value)
    {
        Name = name;
        Value = value;
    }
}

/// <summary>
/// A number of bytes.
/// </summary>
public readonly struct DataSize
{
    public DataSize(long bytes)
    {
        Bytes = bytes;
    }

    public long Bytes { get; }

    public static DataSize FromKB(long kb) => new(kb << 10);

    public static DataSize FromMB(long mb) => new(mb << 20);

    /// <summary>Whole kilobytes (1024 bytes).</summary>
    public long KB() => Bytes >> 10;

    /// <summary>Whole megabytes (1024 * 1024 bytes).</summary>
    public long MB() => Bytes >> 20;

    public static explicit operator DataSize(long bytes) => new(bytes);

    public override string ToString() => $"{Bytes} B";
}

/// <summary>
/// A data symbol of a kernel object: where it lies (index group = object id, index offset = parameter id), its size and type.
/// </summary>
public class Symbol : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint IndexGroup { get; set; }

    [PropertyOrder(3)]
    public uint IndexOffset { get; set; }

    [PropertyOrder(4)]
    public uint Size { get; set; }

    [PropertyOrder(5)]
    public Guid TypeGuid { get; set; }

    [PropertyOrder(6)]
    public string Name { get; set; } = string.Empty;

    [PropertyOrder(7)]
    public string TypeName { get; set; } = string.Empty;

    [PropertyOrder(8)]
    public string Comment { get; set; } = string.Empty;

    [PropertyOrder(9)]
    public string Value { get; set; } = string.Empty;

    [PropertyOrder(10)]
    public PayloadCollection<Property> Properties { get; set; } = new PayloadCollection<Property>();
}

/// <summary>
/// What a <see cref="FeatureSymbol"/> carries besides its name.
/// </summary>
[Flags]
public enum FeaturesFlags : uint
{
    None = 0,
    Size = 0x01,
    Addresses = 0x02,
    AccessRights = 0x04,
    FrameActiveFlag = 0x08,
}

/// <summary>
/// A symbol of a store or data pool, with the features given by <see cref="Features"/>.
/// </summary>
public class FeatureSymbol : PayloadContent
{
    [PropertyOrder(1)]
    public uint Features { get; set; }

    [PropertyOrder(2)]
    public uint IndexGroup { get; set; }

    [PropertyOrder(3)]
    public uint IndexOffset { get; set; }

    [PropertyOrder(4)]
    public uint Size { get; set; }

    [PropertyOrder(5)]
    public uint AccessRights { get; set; }

    [PropertyOrder(6)]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// One dimension of an array: lower bound and number of elements.
/// </summary>
public class ArrayInfo : PayloadContent
{
    [PropertyOrder(1)]
    public int LowerBound { get; set; }

    [PropertyOrder(2)]
    public uint Elements { get; set; }
}

/// <summary>
/// Value for a parameter (object id, parameter id) of a module.
/// </summary>
public class ModuleParameterValue : PayloadContent
{
    [PropertyOrder(1)]
    public uint Oid { get; set; }

    [PropertyOrder(2)]
    public uint Pid { get; set; }

    [XmlIgnore]
    [JsonIgnore]
    [PropertyOrder(3)]
    public byte[] Value { get; set; } = Array.Empty<byte>();

    [BinIgnore]
    [XmlElement("Value")]
    [JsonProperty("Value")]
    public string ValueString
    {
        get => Convert.ToBase64String(Value ?? Array.Empty<byte>());
        set => Value = value is null ? Array.Empty<byte>() : Convert.FromBase64String(value);
    }
}

/// <summary>
/// Id of a time context an input mapping follows.
/// </summary>
public class TimeContextId : PayloadContent
{
    [PropertyOrder(1)]
    public uint Id { get; set; }

    public TimeContextId()
    {
    }

    public TimeContextId(uint id)
    {
        Id = id;
    }
}

/// <summary>
/// A block of samples written to a store.
/// </summary>
public class Frame : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public long Timestamp { get; set; }

    [PropertyOrder(3)]
    public uint SampleCnt { get; set; }

    [XmlIgnore]
    [JsonIgnore]
    [PropertyOrder(4)]
    public byte[] Data { get; set; } = Array.Empty<byte>();

    [BinIgnore]
    [XmlElement("Data")]
    [JsonProperty("Data")]
    public string DataString
    {
        get => Convert.ToBase64String(Data ?? Array.Empty<byte>());
        set => Data = value is null ? Array.Empty<byte>() : Convert.FromBase64String(value);
    }
}

/// <summary>
/// How a driver is installed or loaded.
/// </summary>
[Flags]
public enum DriverFlags : uint
{
    None = 0,
    Versioned = 0x01,
    Force = 0x02,
}

/// <summary>
/// A driver (module library) of a runtime.
/// </summary>
public class Driver : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public string Path { get; set; } = string.Empty;

    [PropertyOrder(3)]
    public PayloadCollection<Property> Properties { get; set; } = new PayloadCollection<Property>();
}
