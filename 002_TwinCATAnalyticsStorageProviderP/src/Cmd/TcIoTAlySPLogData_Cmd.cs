namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd;

/// <summary>
/// Command controlling log-data recording for one recorder; enum values travel as their names, not
/// as numbers.
/// </summary>
public class TcIoTAlySPLogData_Cmd : JsonPayload
{
    /// <summary>
    /// Every string starts empty rather than null so a freshly built command serializes without
    /// null fields.
    /// </summary>
    public TcIoTAlySPLogData_Cmd(bool encrypted = false) : base(encrypted)
    {
        this.Recording = ASP_Enum.RecordMode.Undefined;
        this.Recorder = Guid.Empty;
        this.LoggerAlias = string.Empty;
        this.LogTopic = string.Empty;
        this.DataFormat = ASP_Enum.RawDataFormat.Undefined;
        this.DataTopic = string.Empty;
    }

    /// <summary>
    /// Defaults are set by the chained constructor first, so any field absent from the received
    /// bytes keeps its empty or Undefined value after Init.
    /// </summary>
    public TcIoTAlySPLogData_Cmd(byte[] data, bool encrypted = false) : this(encrypted) => Init(data);

    /// <summary>
    /// Current recording state.
    /// </summary>
    [System.ComponentModel.ReadOnly(true)]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [Newtonsoft.Json.JsonProperty(PropertyName = "recording")]
    public ASP_Enum.RecordMode Recording { get; set; }

    /// <summary>
    /// Recorder that manages the recording (recording set) of a logger / sensor.
    /// </summary>
    [System.ComponentModel.ReadOnly(true)]
    [Newtonsoft.Json.JsonProperty(PropertyName = "recorder")]
    public Guid Recorder { get; set; }

    /// <summary>
    /// Logger alias to be used for the resulting logger used within the influx data and the dashboard
    /// </summary>
    [System.ComponentModel.ReadOnly(true)]
    [Newtonsoft.Json.JsonProperty(PropertyName = "loggerAlias")]
    public string LoggerAlias { get; set; }

    /// <summary>
    /// topic for recording logging
    /// <para/> 
    /// template key is:
    /// <para/> 
    /// tcModuleInstanceId, tcRecorder
    /// </summary>
    [System.ComponentModel.ReadOnly(true)]
    [Newtonsoft.Json.JsonProperty(PropertyName = "logTopic")]
    public string LogTopic { get; set; }

    /// <summary>
    /// Optional information about the used Ads Watch format for the Ads Valuse.
    /// </summary>
    [System.ComponentModel.ReadOnly(true)]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [Newtonsoft.Json.JsonProperty(PropertyName = "dataFormat")]
    public ASP_Enum.RawDataFormat DataFormat { get; set; }

    /// <summary>
    /// <para/> 
    /// template key is:
    /// <para/> 
    /// tcModuleInstanceId, tcRecorder
    /// </summary>
    [System.ComponentModel.ReadOnly(true)]
    [Newtonsoft.Json.JsonProperty(PropertyName = "dataTopic")]
    public string DataTopic { get; set; }

    /// <summary>
    /// Strings are set to null rather than empty, so a disposed command serializes them as null;
    /// Recording and DataFormat keep their last values.
    /// </summary>
    protected override void OnDispose()
    {
        this.Recorder = Guid.Empty;
        this.LoggerAlias = null;
        this.LogTopic = null;
        this.DataTopic = null;
    }
}
