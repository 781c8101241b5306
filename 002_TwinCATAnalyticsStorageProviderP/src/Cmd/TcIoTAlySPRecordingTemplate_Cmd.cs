namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd;

/// <summary>
/// Recording template pairing a template type with the record-data command issued when a recording
/// is created.
/// </summary>
public class TcIoTAlySPRecordingTemplate_Cmd : JsonPayload
{
    public TcIoTAlySPRecordingTemplate_Cmd() : this(false) { }
    public TcIoTAlySPRecordingTemplate_Cmd(bool encrypted = false) : base(encrypted)
    {
        this.RecordingTemplateType = ASP_Enum.RecordingTemplateCmdType.Unknown;
        this.TemplateGuid = Guid.Empty;
        this.Comment = string.Empty;
        // A nested command is created up front so RecordDataCommand is never null on a freshly
        // built template.
        this.RecordDataCommand = new TcIoTAlySPRecordData_Cmd();
    }

    public TcIoTAlySPRecordingTemplate_Cmd(byte[] data, bool encrypted = false) : this(encrypted) => Init(data);


    #region Properties

    /// <summary>
    /// This template describes (casts into topic-specific behavior).
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "recordingTemplateType")]
    public ASP_Enum.RecordingTemplateCmdType RecordingTemplateType { get; set; }

    /// <summary>
    /// Template guid to identify Recording Template and unregister template
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "templateGuid")]
    public Guid TemplateGuid { get; set; }

    /// <summary>
    /// Comment added to the published event.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "comment")]
    public string Comment { get; set; }

    /// <summary>
    /// Command that is send when the recorderAlias's recording is created. 
    /// (template is issued)
    /// !!! Only valid if recording stream has been started!
    /// </summary>
    [Newtonsoft.Json.JsonProperty(PropertyName = "recordDataCommand")]
    public TcIoTAlySPRecordData_Cmd RecordDataCommand { get; set; }
    #endregion Properties

    /// <summary>
    /// Compares only RecordingTemplateType; TemplateGuid, Comment and RecordDataCommand are
    /// ignored, so two templates with different GUIDs still count as equal. cmd must not be null.
    /// </summary>
    public bool Equal(TcIoTAlySPRecordingTemplate_Cmd cmd)
    {
        if (this.RecordingTemplateType != cmd.RecordingTemplateType)
            return false;

        return true;
    }


    /// <summary>
    /// Disposes the nested command it owns; the reference itself is kept, and Comment is reset to
    /// empty rather than null.
    /// </summary>
    protected override void OnDispose()
    {
        this.TemplateGuid = Guid.Empty;
        this.Comment = string.Empty;
        this.RecordDataCommand?.Dispose();
    }
}
