using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// ADS request containing an error code
/// </summary>
public class ErrorCodeInfo : IPayloadContent
{
    /// <summary>
    /// Gets the error code.
    /// </summary>
    [XmlElement("Val")]
    [JsonProperty("Val")]
    [PropertyOrder(1)]
    public uint Value { get; set; }

    /// <summary>
    /// Gets the error message.
    /// </summary>
    [XmlElement("Msg")]
    [JsonProperty("Msg")]
    [PropertyOrder(2)]
    public string Message { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ErrorCodeInfo"/> class.
    /// </summary>
    public ErrorCodeInfo()
    {
        // Message starts empty, so a bare error code serializes with an empty Msg instead of a
        // null one.
        Message = string.Empty;
    }
}
