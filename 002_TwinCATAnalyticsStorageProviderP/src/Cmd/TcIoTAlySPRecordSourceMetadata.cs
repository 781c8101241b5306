namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd;

/// <summary>
/// Plain metadata element, not a payload; null references are left out of the JSON entirely.
/// </summary>
public class TcIoTAlySPRecordSourceMetadata
{
    /// <summary>
    /// Optional address of the recording source entity.
    /// Will be displayed as value for the corresponding Address-Tag in the MetaDataRecord
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "address", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string Address { get; set; }

    /// <summary>
    /// Optional location of the recording source entity.
    /// Will be displayed as value for the corresponding Latitude-Tag in the MetaDataRecord
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "latitude", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public double Latitude { get; set; }

    /// <summary>
    /// Optional location of the recording source entity.
    /// Will be displayed as value for the corresponding Longitude-Tag in the MetaDataRecord
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "longitude", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public double Longitude { get; set; }

    /// <summary>
    /// A dictionary of properties that describe the physical device.
    /// For example, SerialNumber, Manufacturer, Model, Firmware, Software, Hardware, Connection.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "deviceProperties", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public Dictionary<string, string> DeviceProperties { get; set; }

    /// <summary>
    /// A dictionary of properties that describe the logger defined in software.
    /// Could be just the ChannelModule class, or include additional properties about the logger configuration.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "loggerProperties", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public Dictionary<string, string> LoggerProperties { get; set; }

    /// <summary>
    /// A dictionary of properties that describe the data stream that is recording data from the logger.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "streamProperties", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public Dictionary<string, string> StreamProperties { get; set; }
}
