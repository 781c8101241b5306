using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Contains information about a runtime task ID
/// </summary>
public class TaskInfo : PayloadContent
{
    /// <summary>
    /// Gets the flags.
    /// </summary>
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets the ID.
    /// </summary>
    [PropertyOrder(2)]
    public uint Id { get; set; }

    /// <summary>
    /// Gets the port ID.
    /// </summary>
    [PropertyOrder(3)]
    public ushort Port { get; set; }

    /// <summary>
    /// Gets the priority.
    /// </summary>
    [PropertyOrder(4)]
    public uint Priority { get; set; }

    /// <summary>
    /// Gets the cycle time.
    /// </summary>
    [PropertyOrder(5)]
    public long CycleTime { get; set; }

    /// <summary>
    /// Gets the name.
    /// </summary>
    [PropertyOrder(6)]
    public string Name { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TaskInfo"/> class.
    /// </summary>
    public TaskInfo()
    {
        // Only Name needs a default. Flags, Id, Port, Priority and CycleTime start at 0.
        Name = string.Empty;
    }
}
