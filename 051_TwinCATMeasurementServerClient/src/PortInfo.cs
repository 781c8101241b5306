using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Represents information about a port.
/// </summary>
public class PortInfo : PayloadContent
{
    /// <summary>
    /// Gets the flags.
    /// </summary>
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets the port ID.
    /// </summary>
    [PropertyOrder(2)]
    public ushort Port { get; set; }

    /// <summary>
    /// Gets the port type.
    /// </summary>
    [PropertyOrder(4)]
    public uint Type { get; set; }

    /// <summary>
    /// Gets the port attributes.
    /// </summary>
    [PropertyOrder(5)]
    public uint Attributes { get; set; }

    /// <summary>
    /// Gets the name of the port.
    /// </summary>
    [PropertyOrder(6)]
    public string Name { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="PortInfo"/> class.
    /// </summary>
    public PortInfo()
    {
        // Name starts empty rather than null. Flags, Port, Type and Attributes start at 0.
        Name = string.Empty;
    }
}
