using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Information about the object
/// </summary>
public class ObjectInfo : PayloadContent
{
    /// <summary>
    /// Gets the flags.
    /// </summary>
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets the object ID.
    /// </summary>
    [PropertyOrder(2)]
    public uint Id { get; set; }

    /// <summary>
    /// Gets the port ID.
    /// </summary>
    [PropertyOrder(3)]
    public ushort Port { get; set; }

    /// <summary>
    /// Gets the state.
    /// </summary>
    [PropertyOrder(4)]
    public ushort State { get; set; }

    /// <summary>
    /// Gets the object state.
    /// </summary>
    [PropertyOrder(5)]
    [BinIgnore]
    [XmlIgnore]
    [JsonIgnore]
    public ObjectState ObjectState
    {
        // Only the ushort State is serialized. This typed view reads and writes the same number,
        // so state values with no ObjectState member pass through unchanged.
        get => (ObjectState)State;
        set => State = (ushort)value;
    }

    /// <summary>
    /// Gets the task Id.
    /// </summary>
    [PropertyOrder(6)]
    public uint TaskId { get; set; }

    /// <summary>
    /// Gets the parent ID.
    /// </summary>
    [PropertyOrder(7)]
    public uint ParentId { get; set; }

    /// <summary>
    /// Gets the class GUID (CLSID).
    /// </summary>
    [PropertyOrder(8)]
    public Guid Clsid { get; set; }

    /// <summary>
    /// Gets the name.
    /// </summary>
    [PropertyOrder(9)]
    public string Name { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ObjectInfo"/> class.
    /// </summary>
    public ObjectInfo()
    {
        // Only Name needs a default. Clsid starts as Guid.Empty and the numeric fields start at 0.
        Name = string.Empty;
    }
}
