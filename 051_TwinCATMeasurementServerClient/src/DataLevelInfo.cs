using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// The data level information
/// </summary>
public class DataLevelInfo : IPayloadContent
{
    /// <summary>
    /// Gets or sets the step size.
    /// </summary>
    [PropertyOrder(1)]
    public long StepSize { get; set; }

    /// <summary>
    /// Gets or sets the block size.
    /// </summary>
    [PropertyOrder(2)]
    public long BlockSize { get; set; }

    /// <summary>
    /// Gets the last index.
    /// </summary>
    [PropertyOrder(3)]
    public long LastIndex { get; set; }

    /// <summary>
    /// Gets the first index.
    /// </summary>
    [PropertyOrder(4)]
    public long FirstIndex { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DataLevelInfo"/> class.
    /// </summary>
    public DataLevelInfo()
    { 
    }
}
