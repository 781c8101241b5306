using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Describes an IO sub-element
/// </summary>
public class SubElementInfo : PayloadContent
{
    /// <summary>
    /// Gets the data type GUID (TypeID).
    /// </summary>
    [PropertyOrder(1)]
    public Guid TypeId { get; set; }

    /// <summary>
    /// Gets the size.
    /// </summary>
    [PropertyOrder(2)]
    public uint Size { get; set; }

    /// <summary>
    /// Gets the offset.
    /// </summary>
    [PropertyOrder(3)]
    public uint Offset { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SubElementInfo"/> class.
    /// </summary>
    public SubElementInfo()
    {
        // Guid.Empty is also a Guid's default value, so this only makes the no-type value
        // explicit. Size and Offset start at 0.
        TypeId = Guid.Empty;
    }
}
