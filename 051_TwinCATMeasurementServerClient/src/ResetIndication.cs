using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Represents an indication to reset a system to a predefined default configuration or state.
/// </summary>
/// <remarks>
/// The reset target is addressed by an index group and index offset; the data is carried
/// as raw bytes and serialized as a Base64-encoded string.
/// </remarks>
[XmlType("ResetInd")]
[JsonObject("ResetInd")]
public class ResetIndication : PayloadContent
{
    /// <summary>
    /// Gets or sets the Flags.
    /// </summary>
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets or sets the IndexGroup.
    /// </summary>
    [PropertyOrder(2)]
    public uint IdxGrp { get; set; }

    /// <summary>
    /// Gets or sets the IndexOffset.
    /// </summary>
    [PropertyOrder(3)]
    public uint IdxOffs { get; set; }

    /// <summary>
    /// Gets or sets the reset data.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    [PropertyOrder(4)]
    public byte[] Data { get; set; }

    /// <summary>
    /// Gets or sets the reset data as Base64-encoded string.
    /// </summary>
    [BinIgnore]
    [XmlElement("Data")]
    [JsonProperty("Data")]
    [PropertyOrder(5)]
    public string DataString
    {
        // Null Data is written as "", so the text forms never carry null. Bytes 01 02 03 appear as
        // "AQID".
        get => Data != null ? Convert.ToBase64String(Data) : string.Empty;
        // Null reads back as an empty array, and text that is not valid Base64 throws
        // FormatException.
        set => Data = value != null ? System.Convert.FromBase64String(value) : Array.Empty<byte>();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ResetIndication"/> class.
    /// </summary>
    /// <param name="idxGrp">The index group.</param>
    /// <param name="idxOfs">The index offset.</param>
    /// <param name="data">The reset data as Base64-encoded string.</param>
    /// <param name="flags">The flags.</param>
    public ResetIndication(uint idxGrp, uint idxOfs, string data, uint flags)
    {
        // Arguments arrive as group, offset, data, flags, while the serialization order puts Flags
        // first.
        this.Flags = flags;
        this.IdxGrp = idxGrp;
        this.IdxOffs = idxOfs;

        // This goes through DataString, so data must be Base64 text and is decoded here. "AQID"
        // stores three bytes, and a malformed string makes the constructor throw.
        this.DataString = data;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ResetIndication"/> class.
    /// </summary>
    /// <param name="idxOfs">The index offset.</param>
    /// <param name="data">The reset data as Base64-encoded string.</param>
    public ResetIndication(uint idxOfs, string data)
            : this(0, idxOfs, data, 0)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ResetIndication"/> class.
    /// </summary>
    public ResetIndication() : this(0, 0, string.Empty, 0)
    { }
}
