using System.Xml.Serialization;
using Newtonsoft.Json;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Indication of the object to set a specific parameter
/// </summary>
[XmlType("ObjSetParamInd")]
[JsonObject("ObjSetParamInd")]
public class ObjectSetParamIndication : IPayloadContent
{
    /// <summary>
    /// Gets or sets the object ID.
    /// </summary>
    [Attributes.PropertyOrder(1)]
    public uint Oid { get; set; }

    /// <summary>
    /// Gets or sets the parameter ID.
    /// </summary>
    [Attributes.PropertyOrder(2)]
    public uint Pid { get; set; }

    /// <summary>
    /// Gets or sets the parameter data.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    [Attributes.PropertyOrder(10)]
    public byte[] ParamData { get; set; }

    /// <summary>
    /// Gets or sets the parameter data as Base64-encoded string.
    /// </summary>
    [Attributes.BinIgnore]
    [XmlElement("ParamData")]
    [JsonProperty("ParamData")]
    [Attributes.PropertyOrder(11)]
    public string ParamDataString
    {
        // Null data is written as an empty string, so the XML and JSON forms never carry null. For
        // example, bytes 01 02 03 are written as "AQID".
        get => ParamData != null ? Convert.ToBase64String(ParamData) : string.Empty;
        // A null string becomes an empty array and malformed Base64 throws FormatException, so
        // null and "" both read back as zero bytes.
        set => ParamData = value != null ? System.Convert.FromBase64String(value) : Array.Empty<byte>();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ObjectSetParamIndication"/> class.
    /// </summary>
    public ObjectSetParamIndication()
    {
        // Starts empty rather than null, so a fresh instance serializes ParamData as "".
        ParamData = Array.Empty<byte>();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ObjectSetParamIndication"/> class.
    /// </summary>
    /// <param name="oid">The object ID.</param>
    /// <param name="pid">The parameter ID.</param>
    /// <param name="data">The parameter data.</param>
    public ObjectSetParamIndication(uint oid, uint pid, byte[] data)
    {
        Oid = oid;
        Pid = pid;
        // The array is stored as given, without a copy. Null is accepted and serializes as "".
        ParamData = data;
    }
}
