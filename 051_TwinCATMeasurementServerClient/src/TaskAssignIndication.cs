using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Indication to assign the task to the parameter
/// </summary>
[XmlType("TaskAssignInd")]
[JsonObject("TaskAssignInd")]
public class TaskAssignIndication : PayloadContent
{
    /// <summary>
    /// Gets or sets the task object ID.
    /// </summary>
    [PropertyOrder(1)]
    public uint Id { get; set; }

    /// <summary>
    /// Gets or sets the parameter ID.
    /// </summary>
    [PropertyOrder(2)]
    public uint Pid { get; set; }
}
