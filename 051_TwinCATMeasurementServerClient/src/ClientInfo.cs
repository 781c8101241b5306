using TwinCAT.Ads;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Client information
/// </summary>
public class ClientInfo : PayloadContent
{
    /// <summary>
    /// Gets the ADS address.
    /// </summary>
    [PropertyOrder(1)]
    public AdsAmsAddr Addr { get; set; }

    /// <summary>
    /// Gets the client ID.
    /// </summary>
    [PropertyOrder(2)]
    public uint Id { get; set; }

    /// <summary>
    /// Gets the ADS version.
    /// </summary>
    [PropertyOrder(3)]
    public AdsVersion Version { get; set; }

    /// <summary>
    /// Gets the flags.
    /// </summary>
    [PropertyOrder(4)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets the ADS state as ushort.
    /// </summary>
    [PropertyOrder(5)]
    public ushort State { get; set; }

    /// <summary>
    /// Gets the ADS state.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    [BinIgnore]
    [PropertyOrder(6)]
    public AdsState ClientState
    {
        // Read-only cast of State, excluded from XML, JSON and binary. State alone carries the
        // value, and setting State is the only way to change it.
        get { return (AdsState)State; }
    }

    /// <summary>
    /// Gets the watchdog cycle time.
    /// </summary>
    [XmlElement("WdCycleTime")]
    [JsonProperty("WdCycleTime")]
    [PropertyOrder(7)]
    public uint WatchdogCycleTime { get; set; }

    /// <summary>
    /// Gets the name.
    /// </summary>
    [PropertyOrder(8)]
    public string Name { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ClientInfo"/> class.
    /// </summary>
    public ClientInfo()
    {
        // Non-null defaults let a fresh instance serialize without a null Addr, Version or Name.
        // Flags, State and WatchdogCycleTime start at 0.
        Addr = new AdsAmsAddr();
        Version = new AdsVersion();
        Name = string.Empty;
    }
}
