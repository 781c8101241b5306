/*
 * Defines the settings of the input handlers a session can create, plus a web socket server, as
 * PayloadContent classes that carry only properties and no logic. Every property has a
 * PropertyOrder number, and within each settings class these run from 1 upward without gaps.
 * Nested settings such as Notification, AdsAmsAddr, Mqtt and OpcUa start as fresh instances, so a
 * new handler can be filled in place without null checks. The Create…Indication classes at the end
 * each wrap one handler object under a short "…Ind" type name shared by XML and JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// ADS notification settings of a handler: transmission mode, maximum delay and cycle time (100 ns units).
/// </summary>
public class Notification : PayloadContent
{
    [PropertyOrder(1)]
    public uint TransMode { get; set; }

    [PropertyOrder(2)]
    public long MaxDelay { get; set; }

    [PropertyOrder(3)]
    public long CycleTime { get; set; }

    /// <summary>
    /// Declaring the three-argument constructor removes the implicit parameterless one, so this one
    /// is written out; XmlSerializer needs it, and the property initializers in AdsHandler and
    /// OpcUaHandler call it to get an all-zero notification.
    /// </summary>
    public Notification()
    {
    }

    /// <summary>
    /// Values are stored as given, with no checks. Because times are in 100 ns units, new
    /// Notification(mode, 0, 10000) asks for a 1 ms cycle (10000 × 100 ns).
    /// </summary>
    public Notification(uint transMode, long maxDelay, long cycleTime)
    {
        TransMode = transMode;
        MaxDelay = maxDelay;
        CycleTime = cycleTime;
    }
}

/// <summary>
/// Input handler that receives the data of an ADS device by notifications.
/// </summary>
public class AdsHandler : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint Timeout { get; set; }

    [PropertyOrder(3)]
    public uint QueueSize { get; set; }

    /// <summary>
    /// Starts as a new default address, so callers can set its fields directly; replacing it with
    /// null is not prevented.
    /// </summary>
    [PropertyOrder(4)]
    public AdsAmsAddr Address { get; set; } = new AdsAmsAddr();

    [PropertyOrder(5)]
    public Notification Notification { get; set; } = new Notification();
}

/// <summary>
/// Input handler that reads an analytics file.
/// </summary>
public class AlyFileHandler : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint Timeout { get; set; }

    [PropertyOrder(3)]
    public long StartIndex { get; set; }

    [PropertyOrder(4)]
    public long EndIndex { get; set; }

    [PropertyOrder(5)]
    public uint SampleCnt { get; set; }

    [PropertyOrder(6)]
    public uint ReadSize { get; set; }

    [PropertyOrder(7)]
    public string Path { get; set; } = string.Empty;
}

/// <summary>
/// Input handler for the images of a camera communicator.
/// </summary>
public class CameraHandler : PayloadContent
{
    [PropertyOrder(1)]
    public uint CameraFlags { get; set; }

    [PropertyOrder(2)]
    public uint CommunicatorOid { get; set; }

    [PropertyOrder(3)]
    public double SampleTime { get; set; }

    [PropertyOrder(4)]
    public AdsAmsAddr Address { get; set; } = new AdsAmsAddr();

    [PropertyOrder(5)]
    public uint QueueSize { get; set; }

    [PropertyOrder(6)]
    public uint ImageWidth { get; set; }

    [PropertyOrder(7)]
    public uint ImageHeight { get; set; }

    [PropertyOrder(8)]
    public string CommunicatorName { get; set; } = string.Empty;
}

/// <summary>
/// Options of an <see cref="ImageFileHandler"/>.
/// </summary>
[Flags]
public enum ImageFileHandlerFlags : uint
{
    /// <summary>
    /// Each option is a separate bit, so options combine with OR: FastAsPossible | InfinityLoop
    /// gives 0x03. There is no zero member, and a value of 0 means that no option is set.
    /// </summary>
    FastAsPossible = 0x01,
    InfinityLoop = 0x02,
    Shuffle = 0x04,
    SelectImages = 0x08,
}

/// <summary>
/// Input handler that reads the image files of a folder.
/// </summary>
public class ImageFileHandler : PayloadContent
{
    /// <summary>
    /// Stored as a plain uint rather than as ImageFileHandlerFlags, so combined enum values must be
    /// cast, e.g. (uint)(Shuffle | SelectImages) = 0x0C.
    /// </summary>
    [PropertyOrder(1)]
    public uint ImageFileFlags { get; set; }

    [PropertyOrder(2)]
    public double SampleTime { get; set; }

    [PropertyOrder(3)]
    public string Path { get; set; } = string.Empty;

    [PropertyOrder(4)]
    public string Pattern { get; set; } = string.Empty;

    [PropertyOrder(5)]
    public PayloadCollection<Property> Properties { get; set; } = new PayloadCollection<Property>();
}

/// <summary>
/// Input handler that subscribes to MQTT data streams.
/// </summary>
public class MqttHandler : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint Timeout { get; set; }

    [PropertyOrder(3)]
    public uint Backoff { get; set; }

    [PropertyOrder(4)]
    public Guid SystemId { get; set; }

    /// <summary>
    /// A new Mqtt carries that class's own defaults: TcpPort 1883, empty strings, and a null Tls
    /// block.
    /// </summary>
    [PropertyOrder(5)]
    public Mqtt MqttConfig { get; set; } = new Mqtt();
}

/// <summary>
/// Input handler that reads and writes OPC UA nodes.
/// </summary>
public class OpcUaHandler : PayloadContent
{
    [PropertyOrder(1)]
    public uint ReadCycleTime { get; set; }

    [PropertyOrder(2)]
    public uint WriteCycleTime { get; set; }

    /// <summary>
    /// Reuses the ADS Notification type for OPC UA timing; it starts with all three values at zero.
    /// </summary>
    [PropertyOrder(3)]
    public Notification OpcUaNotification { get; set; } = new Notification();

    [PropertyOrder(4)]
    public OpcUa OpcUaConfig { get; set; } = new OpcUa();
}

/// <summary>
/// Input handler that reads a store of the session.
/// </summary>
public class StoreHandler : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }
}

/// <summary>
/// Input handler that reads a scope (svd) file.
/// </summary>
public class SvdHandler : PayloadContent
{
    [PropertyOrder(1)]
    public uint SvdFlags { get; set; }

    [PropertyOrder(2)]
    public uint Timeout { get; set; }

    [PropertyOrder(3)]
    public long CycleTime { get; set; }

    [PropertyOrder(4)]
    public long StartIndex { get; set; }

    [PropertyOrder(5)]
    public long EndIndex { get; set; }

    [PropertyOrder(6)]
    public uint SamplesPerFrame { get; set; }

    [PropertyOrder(7)]
    public AdsAmsAddr Address { get; set; } = new AdsAmsAddr();

    [PropertyOrder(8)]
    public string FilePath { get; set; } = string.Empty;
}

/// <summary>
/// Input handler for a historical stream that the storage provider serves over MQTT.
/// </summary>
public class StorageProviderHandler : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint Timeout { get; set; }

    [PropertyOrder(3)]
    public uint Backoff { get; set; }

    [PropertyOrder(4)]
    public uint MaxSamplesPerFrame { get; set; }

    [PropertyOrder(5)]
    public uint MaxFrameSize { get; set; }

    [PropertyOrder(6)]
    public uint MaxFrameOverflow { get; set; }

    [PropertyOrder(7)]
    public Guid Layout { get; set; }

    [PropertyOrder(8)]
    public Guid OriginSystemId { get; set; }

    [PropertyOrder(9)]
    public long StartTime { get; set; }

    [PropertyOrder(10)]
    public long EndTime { get; set; }

    [PropertyOrder(11)]
    public string OriginStreamTopic { get; set; } = string.Empty;

    [PropertyOrder(12)]
    public string StreamAlias { get; set; } = string.Empty;

    /// <summary>
    /// A fresh Mqtt with the same defaults as MqttHandler; the broker settings of this handler are
    /// separate from those of any other handler.
    /// </summary>
    [PropertyOrder(13)]
    public Mqtt MqttConfig { get; set; } = new Mqtt();
}

/// <summary>
/// Input handler for the data a storage slave sends on command over MQTT.
/// </summary>
public class StorageProviderSlaveHandler : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint Timeout { get; set; }

    [PropertyOrder(3)]
    public uint Backoff { get; set; }

    [PropertyOrder(4)]
    public uint MaxSamplesPerFrame { get; set; }

    [PropertyOrder(5)]
    public uint MaxFrameSize { get; set; }

    [PropertyOrder(6)]
    public uint MaxFrameOverflow { get; set; }

    [PropertyOrder(7)]
    public long CycleTime { get; set; }

    [PropertyOrder(8)]
    public string StreamTopic { get; set; } = string.Empty;

    [PropertyOrder(9)]
    public string ResultTopic { get; set; } = string.Empty;

    [PropertyOrder(10)]
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// A fresh Mqtt with the same defaults as MqttHandler; the broker settings of this handler are
    /// separate from those of any other handler.
    /// </summary>
    [PropertyOrder(11)]
    public Mqtt MqttConfig { get; set; } = new Mqtt();
}

/// <summary>
/// Input handler that generates samples of its symbols in a fixed cycle.
/// </summary>
public class VirtualSourceHandler : PayloadContent
{
    [PropertyOrder(1)]
    public uint VirtualSrcFlags { get; set; }

    [PropertyOrder(2)]
    public uint TimeSourceOid { get; set; }

    [PropertyOrder(3)]
    public uint TimeSourceType { get; set; }

    [PropertyOrder(4)]
    public uint SamplesPerBuffer { get; set; }

    [PropertyOrder(5)]
    public long StartTime { get; set; }

    [PropertyOrder(6)]
    public long CycleTime { get; set; }

    /// <summary>
    /// Starts as an empty collection that symbols can be added to; it is never null unless a caller
    /// assigns null.
    /// </summary>
    [PropertyOrder(7)]
    public PayloadCollection<Symbol> Symbols { get; set; } = new PayloadCollection<Symbol>();
}

/// <summary>
/// Server that publishes data to web socket clients.
/// </summary>
public class WebSocketServer : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }
}

#region Create indications

/// <summary>
/// The XML and JSON type names end in "Ind" and differ from the class name, so the two serialized
/// forms match each other but not the class name.
/// </summary>
[XmlType("CreateAdsHandlerInd")]
[JsonObject("CreateAdsHandlerInd")]
public class CreateAdsHandlerIndication : KernelObjectIndicationPayload
{
    [PropertyOrder(11)]
    public AdsHandler AdsHandler { get; set; }

    /// <summary>
    /// Chains to the other constructor with a new default handler, so an indication built without
    /// arguments, as deserializers build it, always has a non-null AdsHandler.
    /// </summary>
    public CreateAdsHandlerIndication() : this(new AdsHandler()) { }

    /// <summary>
    /// Stores the handler reference as is, without copying it; later changes to that handler show
    /// up in the indication. A null argument is accepted.
    /// </summary>
    public CreateAdsHandlerIndication(AdsHandler handler) => AdsHandler = handler;
}

[XmlType("CreateAlyFileHandlerInd")]
[JsonObject("CreateAlyFileHandlerInd")]
public class CreateAlyFileHandlerIndication : KernelObjectIndicationPayload
{
    [PropertyOrder(11)]
    public AlyFileHandler AlyFileHandler { get; set; }

    /// <summary>
    /// Same pattern as the ADS indication: the parameterless form supplies a new default
    /// AlyFileHandler so the property is non-null.
    /// </summary>
    public CreateAlyFileHandlerIndication() : this(new AlyFileHandler()) { }

    public CreateAlyFileHandlerIndication(AlyFileHandler handler) => AlyFileHandler = handler;
}

[XmlType("CreateCameraHandlerInd")]
[JsonObject("CreateCameraHandlerInd")]
public class CreateCameraHandlerIndication : KernelObjectIndicationPayload
{
    [PropertyOrder(11)]
    public CameraHandler CameraHandler { get; set; }

    /// <summary>
    /// Same pattern: the parameterless form supplies a new default CameraHandler so the property is
    /// non-null.
    /// </summary>
    public CreateCameraHandlerIndication() : this(new CameraHandler()) { }

    public CreateCameraHandlerIndication(CameraHandler handler) => CameraHandler = handler;
}

[XmlType("CreateImageFileHandlerInd")]
[JsonObject("CreateImageFileHandlerInd")]
public class CreateImageFileHandlerIndication : KernelObjectIndicationPayload
{
    /// <summary>
    /// Unlike the indications above, this one has no constructor that takes a handler. The property
    /// initializer supplies the default, so an existing handler has to be assigned through the
    /// property.
    /// </summary>
    [PropertyOrder(11)]
    public ImageFileHandler ImageFileHandler { get; set; } = new ImageFileHandler();
}

#endregion
