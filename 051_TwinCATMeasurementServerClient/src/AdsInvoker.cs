using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Represents an invoker for ADS, containing configuration and property details.
/// </summary>
public class AdsInvoker : IPayloadContent
{
    /// <summary>
    /// Gets or sets the flags used for invoker behavior control.
    /// </summary>
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets or sets the size of the invoker queue.
    /// </summary>
    [PropertyOrder(2)]
    public uint QueueSize { get; set; }

    /// <summary>
    /// Gets or sets the assigned ADS port number.
    /// </summary>
    [PropertyOrder(3)]
    public uint AmsPort { get; set; }

    /// <summary>
    /// Gets or sets the collection of configurable properties for the ADS invoker.
    /// </summary>
    [PropertyOrder(4)]
    public PayloadCollection<Property> Properties { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AdsInvoker"/> class with default queue size and properties collection.
    /// </summary>
    public AdsInvoker()
    {
        // 80 is the default queue size for a new invoker. XML or JSON input without QueueSize
        // keeps it, because the deserializer builds through this constructor before setting
        // properties.
        QueueSize = 80;
        // Empty rather than null, so properties can be added right away.
        Properties = new PayloadCollection<Property>();
    }
}
