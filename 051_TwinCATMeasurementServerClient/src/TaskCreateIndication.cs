using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Indication to create a task
/// </summary>
[XmlType("TaskCreateInd")]
[JsonObject("TaskCreateInd")]
public class TaskCreateIndication : PayloadContent
{
    /// <summary>
    /// Gets or sets the flags.
    /// </summary>
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets or sets the task.
    /// </summary>
    [PropertyOrder(2)]
    public TComTask Task { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TaskCreateIndication"/> class.
    /// </summary>
    public TaskCreateIndication()
    {
        // A new TComTask keeps Task non-null after construction. Flags stays 0 until set.
        this.Task = new TComTask();
    }
}
