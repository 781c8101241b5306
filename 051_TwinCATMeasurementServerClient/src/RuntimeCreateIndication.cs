using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Indication to create a runtime
/// </summary>
[XmlType("RntCreateInd")]
[JsonObject("RntCreateInd")]
public class RuntimeCreateIndication : PayloadContent
{
    /// <summary>
    /// Gets or sets the flags.
    /// </summary>
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets the runtime data.
    /// </summary>
    [PropertyOrder(2)]
    public Runtime Runtime { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="RuntimeCreateIndication"/> class.
    /// </summary>
    public RuntimeCreateIndication()
        : this(new Runtime()) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="RuntimeCreateIndication"/> class.
    /// </summary>
    /// <param name="runtime">The runtime data payload describing the runtime to create.</param>
    public RuntimeCreateIndication(Runtime runtime)
    {
        // The given instance is stored without a copy or null check. The parameterless constructor
        // passes a new Runtime, and Flags stays 0 in both cases.
        this.Runtime = runtime;
    }
}
