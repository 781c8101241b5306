using TwinCAT.Ads;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Represents information about a session.
/// </summary>
public class SessionInfo : PayloadContent
{
    /// <summary>
    /// Gets the ADS address.
    /// </summary>
    [PropertyOrder(1)]
    public AdsAmsAddr Addr { get; set; }

    /// <summary>
    /// Gets the ID.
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
    /// Gets the number of runtimes.
    /// </summary>
    [PropertyOrder(7)]
    public ushort NumRuntimes { get; set; }

    /// <summary>
    /// Gets the session name.
    /// </summary>
    [PropertyOrder(8)]
    public string Name { get; set; }

    /// <summary>
    /// Gets the working directory.
    /// </summary>
    [PropertyOrder(9)]
    public string WorkDir { get; set; }


    /// <summary>
    /// Initializes a new instance of the <see cref="SessionInfo"/> class.
    /// </summary>
    public SessionInfo()
    {
        // Addr and Version start as new instances and the strings as "", so nothing is null on a
        // fresh instance. NumClients and NumRuntimes start at 0.
        Addr = new AdsAmsAddr();
        Version = new AdsVersion();
        Name = string.Empty;
        WorkDir = string.Empty;
    }
}
