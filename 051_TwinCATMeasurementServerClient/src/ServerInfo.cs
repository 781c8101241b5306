using TwinCAT.Ads;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Information about the server
/// </summary>
public class ServerInfo : PayloadContent
{
    /// <summary>
    /// Gets the ADS address.
    /// </summary>
    [PropertyOrder(1)]
    public AdsAmsAddr Addr { get; set; }

    /// <summary>
    /// Gets the server ID.
    /// </summary>
    [PropertyOrder(2)]
    public uint Id { get; set; }

    /// <summary>
    /// Gets the flags.
    /// </summary>
    [PropertyOrder(3)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets the base time.
    /// </summary>
    [PropertyOrder(4)]
    public uint BaseTime { get; set; }

    /// <summary>
    /// Gets the ADS version.
    /// </summary>
    [PropertyOrder(5)]
    public AdsVersion Version { get; set; }

    /// <summary>
    /// Gets the number of clients.
    /// </summary>
    [PropertyOrder(6)]
    public ushort NumClients { get; set; }

    /// <summary>
    /// Gets the number of sessions.
    /// </summary>
    [PropertyOrder(7)]
    public ushort NumSessions { get; set; }

    /// <summary>
    /// Gets the operating system type.
    /// </summary>
    [PropertyOrder(8)]
    public uint OsType { get; set; }

    /// <summary>
    /// Gets the license platform.
    /// </summary>
    [PropertyOrder(9)]
    public uint LicPlatform { get; set; }

    /// <summary>
    /// Gets the architecture type.
    /// </summary>
    [PropertyOrder(10)]
    public uint ArchType { get; set; }

    /// <summary>
    /// Gets the start time.
    /// </summary>
    [PropertyOrder(11)]
    public long StartTime { get; set; }

    /// <summary>
    /// Gets the port name.
    /// </summary>
    [PropertyOrder(12)]
    public string Name { get; set; }

    /// <summary>
    /// Gets the file version.
    /// </summary>
    [PropertyOrder(13)]
    public string FileVersion { get; set; }

    /// <summary>
    /// Gets the file version suffix.
    /// </summary>
    [PropertyOrder(14)]
    public string FileVersionSuffix { get; set; }

    /// <summary>
    /// Gets the working directory.
    /// </summary>
    [PropertyOrder(15)]
    public string WorkDir { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerInfo"/> class.
    /// </summary>
    public ServerInfo()
    {
        // Reference-typed members get non-null defaults, so a fresh instance serializes without
        // nulls. Every numeric field, including StartTime, starts at 0.
        Addr = new AdsAmsAddr();
        Version = new AdsVersion();
        Name = string.Empty;
        // FileVersion and FileVersionSuffix are separate strings that each default to "", so a
        // missing suffix is written as an empty value.
        FileVersion = string.Empty;
        FileVersionSuffix = string.Empty;
        // WorkDir likewise starts empty rather than null.
        WorkDir = string.Empty;
    }
}
