using TwinCAT.Ads;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Runtime information
/// </summary>
public class RuntimeInfo : PayloadContent
{
    /// <summary>
    /// Gets the ID.
    /// </summary>
    [PropertyOrder(1)]
    public uint Id { get; set; }

    /// <summary>
    /// Gets the network ID.
    /// </summary>
    [PropertyOrder(2)]
    [XmlIgnore]
    [JsonIgnore]
    public AmsNetId NetId { get; set; }

    /// <summary>
    /// Gets the network ID as string.
    /// </summary>
    [PropertyOrder(3)]
    [BinIgnore]
    [XmlElement("NetId")]
    [JsonProperty("NetId")]
    public string NetIdString
    {
        // A null NetId is written as "", so the text forms never hold null. A set ID is written in
        // its dotted form, such as "5.20.100.1.1.1".
        get => NetId != null ? NetId.ToString() : string.Empty;
        // Null or empty text sets NetId to null, which reads back as "". Any other text is parsed
        // by the AmsNetId constructor.
        set => NetId = string.IsNullOrEmpty(value) ? null : new AmsNetId(value);
    }

    /// <summary>
    /// Gets the host network ID.
    /// </summary>
    [PropertyOrder(4)]
    [XmlIgnore]
    [JsonIgnore]
    public AmsNetId HostNetId { get; set; }

    /// <summary>
    /// Gets the host network ID as a string.
    /// </summary>
    [PropertyOrder(5)]
    [BinIgnore]
    [XmlElement("HostNetId")]
    [JsonProperty("HostNetId")]
    public string HostNetIdString
    {
        // Same mapping as NetIdString: a null HostNetId is written as "".
        get => HostNetId != null ? HostNetId.ToString() : string.Empty;
        // Null or empty text clears HostNetId instead of parsing it.
        set => HostNetId = string.IsNullOrEmpty(value) ? null : new AmsNetId(value);
    }

    /// <summary>
    /// Gets the flags.
    /// </summary>
    [PropertyOrder(6)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets the base time.
    /// </summary>
    [PropertyOrder(7)]
    public uint BaseTime { get; set; }

    /// <summary>
    /// Gets the ADS version.
    /// </summary>
    [PropertyOrder(8)]
    public AdsVersion Version { get; set; }

    /// <summary>
    /// Gets the state.
    /// </summary>
    [PropertyOrder(9)]
    public ushort AdsState { get; set; }

    /// <summary>
    /// Gets the number of ports.
    /// </summary>
    [PropertyOrder(10)]
    public ushort NumPorts { get; set; }

    /// <summary>
    /// Gets the number of clients.
    /// </summary>
    [PropertyOrder(11)]
    public ushort NumClients { get; set; }

    /// <summary>
    /// Gets the number of drivers.
    /// </summary>
    [PropertyOrder(12)]
    public ushort NumDrivers { get; set; }

    /// <summary>
    /// Gets the number of objects.
    /// </summary>
    [PropertyOrder(13)]
    public ushort NumObjects { get; set; }

    /// <summary>
    /// Gets the proxy port.
    /// </summary>
    [PropertyOrder(14)]
    public ushort ProxyPort { get; set; }

    /// <summary>
    /// Gets the memory size available in the operating system.
    /// </summary>
    [PropertyOrder(15)]
    public long OsMemoryAvailable { get; set; }

    /// <summary>
    /// Gets the memory size available in the runtime.
    /// </summary>
    [PropertyOrder(16)]
    public long RtMemoryAvailable { get; set; }

    /// <summary>
    /// Gets the name.
    /// </summary>
    [PropertyOrder(17)]
    public string Name { get; set; }

    /// <summary>
    /// Gets the working directory.
    /// </summary>
    [PropertyOrder(18)]
    public string WorkDir { get; set; }

    /// <summary>
    /// Gets the properties.
    /// </summary>
    [PropertyOrder(19)]
    public PayloadCollection<Property> Properties { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="RuntimeInfo"/> class.
    /// </summary>
    public RuntimeInfo()
    {
        // Both IDs start as AmsNetId.LocalHost, not null, so a fresh instance serializes the local
        // host ID rather than "".
        NetId = AmsNetId.LocalHost;
        HostNetId = AmsNetId.LocalHost;
        // Non-null defaults for the version and text fields. AdsState, the counters and both
        // memory sizes start at 0.
        Version = new AdsVersion();
        Name = string.Empty;
        WorkDir = string.Empty;

        // An empty collection, so entries can be added to Properties without a null check.
        Properties = [];
    }
}
