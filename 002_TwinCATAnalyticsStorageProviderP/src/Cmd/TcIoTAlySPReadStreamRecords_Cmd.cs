namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd;

/// <summary>
/// This command reads the recorded ads data stream data from a minio burkke, splits it into individual records(lines) 
/// and sends the individual records within the 'log'-message to a topic.
/// Some more arguments are used for limiting and preparing the stream records accordingly.
/// </summary>
public class TcIoTAlySPReadStreamRecords_Cmd : JsonPayload
{
    /// <summary>
    /// Defaults set here stay in force for any field the received bytes leave out.
    /// </summary>
    public TcIoTAlySPReadStreamRecords_Cmd() : this(false) { }
    public TcIoTAlySPReadStreamRecords_Cmd(bool encrypted = false) : base(encrypted)
    {
        // Zero counts and empty strings mark unset values; MaxRecordCount 0 here means the next
        // batch size decides the record count.
        this.RecordingID = 0;
        this.StreamTopic = string.Empty;
        this.StreamSystemID = string.Empty;
        this.StreamLayout = Guid.Empty;
        this.RecordingAlias = string.Empty;
        this.RecordStartIndex = 0;
        this.MaxRecordCount = 0;
        this.ResultTopic = string.Empty;
    }

    /// <summary>
    /// Fields read from the bytes replace the defaults; a missing maxRecordCount stays 0, not -1.
    /// </summary>
    public TcIoTAlySPReadStreamRecords_Cmd(byte[] data, bool encrypted = false) : this(encrypted) => Init(data);

    /// <summary>
    /// The ID an ADS stream got during recording. It is used to attach process values, data streams and recording metadata.
    /// </summary>
    [System.ComponentModel.ReadOnly(true)]
    [Newtonsoft.Json.JsonProperty(PropertyName = "recordingID")]
    public Int64 RecordingID { get; set; }

    /// <summary>
    /// the topic (influx database name) where the columns are to be stored.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "streamTopic")]
    public string StreamTopic { get; set; }

    /// <summary>
    /// The original AMS ID of the device this stream originated from.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "streamSystemID")]
    public string StreamSystemID { get; set; }

    /// <summary>
    /// This GUID is used to identify the structure of the data stream.
    /// E.g. to use the proper calibration curve.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "streamLayout")]
    public System.Guid StreamLayout { get; set; }

    /// <summary>
    /// Recording alias used to indentify the recording.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "recordingAlias")]
    public string RecordingAlias { get; set; }

    /// <summary>
    /// Still hierarchical.
    /// The Reading should start at the given index. 
    /// It can then be run multiple times with multiple records 
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "recordStartIndex")]
    public int RecordStartIndex { get; set; }

    /// <summary>
    /// Still hierarchical.
    /// The Reading Max Count from recordStartIndex.
    /// Options:
    /// -1: read all records
    ///  0: use next batch size to calculate record count
    /// >0: read record count same as batch size
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "maxRecordCount")]
    public int MaxRecordCount { get; set; }

    /// <summary>
    /// The topic the resulting logs should be published to
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "resultTopic")]
    public string ResultTopic { get; set; }


    /// <summary>
    /// All fields return to their constructor defaults except strings, which become null instead of
    /// empty.
    /// </summary>
    protected override void OnDispose()
    {
        this.RecordingID = 0;
        this.StreamTopic = null;
        this.StreamSystemID = null;
        this.StreamLayout = Guid.Empty;
        this.RecordingAlias = null;
        this.RecordStartIndex = 0;
        this.MaxRecordCount = 0;
        this.ResultTopic = null;
    }
}
