using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Send group information
/// </summary>
[XmlType("SendGroupInfoRes")]
[JsonObject("SendGroupInfoRes")]
public class SendGroupInfo : IPayloadContent
{
    /// <summary>
    /// Gets the ID.
    /// </summary>
    [PropertyOrder(1)]
    public uint Id { get; set; }

    /// <summary>
    /// Gets the error code.
    /// </summary>
    [PropertyOrder(2)]
    public uint Error { get; set; }

    /// <summary>
    /// Gets the state.
    /// </summary>
    [PropertyOrder(3)]
    public uint State { get; set; }

    /// <summary>
    /// Gets the progress.
    /// </summary>
    [PropertyOrder(4)]
    public uint Progress { get; set; }

    /// <summary>
    /// Gets the message.
    /// </summary>
    [PropertyOrder(5)]
    public string Message { get; set; } = string.Empty;
}
