using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Indication of the object changing its state
/// </summary>
[XmlType("ObjSetStateInd")]
[JsonObject("ObjSetStateInd")]
public class ObjectSetStateIndication : PayloadContent
{
    /// <summary>
    /// Gets or sets the object ID.
    /// </summary>
    [PropertyOrder(1)]
    public uint Oid { get; set; }

    /// <summary>
    /// Gets or sets the object state as ushort.
    /// </summary>
    [PropertyOrder(2)]
    public ushort State { get; set; }

    /// <summary>
    /// Gets or sets the object state.
    /// </summary>
    [PropertyOrder(3)]
    [BinIgnore]
    [XmlIgnore]
    [JsonIgnore]
    public ObjectState ObjectState
    {
        // Only State is serialized. This typed view reads and writes the same number, so a value
        // with no ObjectState member still round-trips unchanged.
        get => (ObjectState)State;
        set => State = (ushort)value;
    }

    /// <summary>
    /// Gets or sets the initialization data.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    [PropertyOrder(4)]
    public byte[] InitData { get; set; }

    /// <summary>
    /// Gets or sets the initialization data as Base64-encoded string.
    /// </summary>
    [BinIgnore]
    [XmlElement("InitData")]
    [JsonProperty("InitData")]
    [PropertyOrder(5)]
    public string InitDataString
    {
        // Null InitData is written as "". On reading, a null string gives an empty array and
        // malformed Base64 throws FormatException.
        get => InitData != null ? Convert.ToBase64String(InitData) : string.Empty;
        set => InitData = value != null ? System.Convert.FromBase64String(value) : Array.Empty<byte>();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ObjectSetStateIndication"/> class.
    /// </summary>
    public ObjectSetStateIndication()
    {
        // Empty rather than null, so the Base64 form of a fresh instance is "".
        InitData = Array.Empty<byte>();
    }
}
