using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Information about the driver
/// </summary>
public class DriverInfo : IPayloadContent
{
    /// <summary>
    /// Gets the flags.
    /// </summary>
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets the path.
    /// </summary>
    [PropertyOrder(2)]
    public string Path { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DriverInfo"/> class.
    /// </summary>
    public DriverInfo()
    {
        // Path starts empty rather than null, and Flags starts at 0.
        Path = string.Empty;
    }
}
