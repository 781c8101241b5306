using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Represents a data context used for data transfer operations,
/// containing configuration and property settings.
/// </summary>
public class DataContext : IPayloadContent
{
    /// <summary>
    /// Gets or sets the flags that control data context behavior or handling.
    /// </summary>
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    /// <summary>
    /// Gets or sets the FIFO exponent used for buffering or sampling purposes.
    /// </summary>
    [PropertyOrder(2)]
    public uint FifoExp { get; set; }

    /// <summary>
    /// Gets or sets the input object identifier.
    /// </summary>
    [PropertyOrder(3)]
    public uint InputOid { get; set; }

    /// <summary>
    /// Gets or sets the size of the image or data block.
    /// </summary>
    [PropertyOrder(4)]
    public uint ImageSize { get; set; }

    /// <summary>
    /// Gets or sets the sampling type, defining how data samples are captured.
    /// </summary>
    [PropertyOrder(5)]
    public uint SamplingType { get; set; }

    /// <summary>
    /// Gets or sets the sampling factor controlling the rate of data sampling.
    /// </summary>
    [PropertyOrder(6)]
    public uint SamplingFactor { get; set; }

    /// <summary>
    /// Gets or sets the time shift applied to the sampled data.
    /// </summary>
    [PropertyOrder(7)]
    public long TimeShift { get; set; }

    /// <summary>
    /// Gets or sets the number of dynamic symbol entries associated with this context.
    /// </summary>
    [PropertyOrder(8)]
    public uint DynSymbolCnt { get; set; }

    /// <summary>
    /// Gets or sets the collection of properties defining additional context configuration.
    /// </summary>
    [PropertyOrder(9)]
    public PayloadCollection<Property> Properties { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DataContext"/> class with default sampling factor,
    /// sampling type, FIFO exponent, and an empty property collection.
    /// </summary>
    public DataContext()
    {
        // Sampling factor and type both default to 1 rather than 0. XML and JSON input that omits
        // them keeps these values, because deserialization starts from this constructor.
        SamplingFactor = 1;
        SamplingType = 1;
        // FifoExp defaults to 12. InputOid, ImageSize, TimeShift and DynSymbolCnt start at 0.
        FifoExp = 12;
        // An empty collection, so Properties is non-null on every new context.
        Properties = new PayloadCollection<Property>();
    }
}
